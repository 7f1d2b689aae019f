using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Gardalia.Factory.Metadata
{
	/// <summary>
	/// Name tree node; Children must stay sorted by ordinal-culture CompareTo on Name for lookups
	/// and inserts to work.
	/// </summary>
	class TreeNode
	{
		#region fields

		public string Identifier;
		public TreeNode Parent;
		public string Name;
		public bool IsFolder;
		#endregion

		public List<TreeNode> Children = new List<TreeNode>();

		public TreeNode(TreeNode parent, string name, string ident, bool isfolder)
		{
			Parent = parent;
			Name = name;
			Identifier = ident;
			IsFolder = isfolder;
		}

		public TreeNode(TreeNode parent, string name, string ident, List<TreeNode> children, bool isfolder)
			: this(parent, name, ident, isfolder)
		{
			Children = children;
		}

		public void AddChild(TreeNode node)
		{
			lock (Children)
			{
				int index = GetInsertIndex(node);
				int newindex = InsertItem(node, index);
			}
		}

		public TreeNode GetChild(string name, bool ignoreCase)
		{
			// Null or empty names never match, so root nodes named string.Empty cannot be found as
			// children.
			if (string.IsNullOrEmpty(name)) return null;

			lock (Children)
			{
				int index = GetChildIndex(name, ignoreCase);
				return index != -1 ? Children[index] : null;
			}
		}

		public void RemoveChild(string name, bool ignoreCase)
		{
			if (string.IsNullOrEmpty(name)) return;

			lock (Children)
			{
				int index = GetChildIndex(name, ignoreCase);
				if (index != -1)
					Children.RemoveAt(index);
			}
		}

		public void Save(BinaryWriter stream)
		{
			stream.Write(Identifier);
			stream.Write(Name);
			stream.Write(IsFolder);
			stream.Write(Children.Count);
			foreach (var child in Children)
				child.Save(stream);
		}

		#region  private methods

		/// <summary>
		/// Binary search over the sorted children; the shortcuts and the main loop all honour
		/// ignoreCase.
		/// </summary>
		private int GetChildIndex(string name, bool ignoreCase)
		{
			if (string.IsNullOrEmpty(name))
				return -1;

			lock (Children)
			{
				if (Children.Count == 0)
					return -1;

				// Shortcut for special case 'one child'
				if (Children.Count == 1)
					if (!Children[0].Name.Equals(name, ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture))
						return -1;
				if (Children.Count == 1)
					return 0;

				int i = Children.Count / 2;
				int high = Children.Count; // an item at index high does not exist
				while (i >= 0 && i < Children.Count)
				{
					// Honours ignoreCase, matching the shortcut comparisons.
					int result = string.Compare(name, Children[i].Name, ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture);
					if (result == 0)
						return i;

					if (result < 0)
					{
						// not in second half; can continue searching down to 3/4th
						high = i;
						if (i == 0)
							// not found
							return -1;
						if (i == 1)
						{
							// Special case
							if (!Children[0].Name.Equals(name, ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture))
								return -1;
							return 0;
						}
						// Halving i instead of bisecting between a low bound and high can skip
						// entries, e.g. with 8 children, i goes 4, 2, 1 and never probes index 3.
						i /= 2;
						continue;
					}

					// item is in second half
					if (i == Children.Count - 1)
						// not found
						return -1;
					if (high - i == 0)
						// not found
						return -1;
					if (high - i == 1)
					{
						// Special case
						result = string.Compare(Children[i].Name, name, ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture);
						if (result == 0)
							return i;

						// not found
						return -1;
					}
					// Moves halfway toward high; e.g. with 8 children, i=4 and high=8 step to i=6.
					i += (high - i) / 2;
				}
				return -1;
			}
		}

		/// <summary>
		/// Returns a position for InsertItem, which maps anything below 1 to the front and anything
		/// past Count to the end.
		/// </summary>
		private int GetInsertIndex(TreeNode obj)
		{
			try
			{
				if (obj == null)
					return int.MinValue;
				if (Children.Count == 0)
					return 0;
				if (Children.Count == 1)
					return Compare(obj, Children[0]);

				int i = Children.Count / 2;
				int high = Children.Count; // an item at index high does not exist
				while (i >= 0 && i < Children.Count)
				{
					int result = Compare(obj, Children[i]);
					if (result == 0)
						return i;

					if (result < 0)
					{
						// not in second half; can continue searching down to 3/4th
						high = i;
						if (i == 0)
							return 0;
						if (i == 1)
						{
							// Special case
							i = 0;
							continue;
						}

						i /= 2;
						continue;
					}

					// item is in second half
					if (i == Children.Count - 1)
						// item goes at the end
						return int.MaxValue;
					if (high - i == 0)
						// item goes between i and i+1
						return i + 1;
					if (high - i == 1)
					{
						// Special case
						result = Compare(obj, Children[high]);
						return result <= 0 ? high : high + 1;
					}
					i += (high - i) / 2;
				}
				return i;
			}
			catch (Exception)
			{
				// Any failure, such as a null Name, appends at the end and can leave the list
				// unsorted.
				return int.MaxValue;
			}
		}

		private int InsertItem(TreeNode obj, int index)
		{
			if (index <= 0)
			{
				Children.Insert(0, obj);
				return 0;
			}

			if (index >= Children.Count)
			{
				Children.Add(obj);
				return Children.IndexOf(obj);
			}

			Children.Insert(index, obj);
			return index;
		}
		#endregion
		/// <summary>
		/// Rebuilds a subtree written by Save in the same order; children are appended as read, so
		/// the stored order must already be sorted.
		/// </summary>
		public static TreeNode Load(TreeNode parent, BinaryReader stream)
		{
			var ident = stream.ReadString();
			var cname = stream.ReadString();
			var isfolder = stream.ReadBoolean();
			var childcount = stream.ReadInt32();
			TreeNode result = new TreeNode(parent, cname, ident, isfolder);
			for (int i = 0; i < childcount; i++)
				result.Children.Add(Load(result, stream));
			return result;
		}
		public static int Compare(TreeNode t1, TreeNode t2)
		{
			return t1.Name.CompareTo(t2.Name);
		}

	}
}
