/*
 * Collection and path helpers. HashList pairs a list with an item-to-index dictionary, and
 * HashQueue pairs a queue with a set, so membership checks avoid a linear scan; most of their
 * members lock a private object. PathUtils compares paths by ordinal, case-insensitive rules using
 * the platform separator. PathCollection keeps trimmed paths sorted by binary search, and its Find
 * returns a PathSearchResult that scans outward from the search point with PathUtils to list
 * ancestor and descendant paths. ObjectExtensions throws ArgumentNullException when the receiver
 * is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
namespace Gardalia.Common
{
    /// <summary>
    /// Keeps items in order in _values and maps each item to its position in _lookuptable; every
    /// mutating method must leave _lookuptable[_values[i]] == i for each i. Add rejects duplicates
    /// because a dictionary key cannot repeat.
    /// </summary>
    public class HashList<T> : ICollection<T>, IEnumerable<T>
    {
        private readonly Object _syncRoot = new Object();

        private Dictionary<T, int> _lookuptable;
        private List<T> _values;

        public HashList() : this(8)
        {
        }

        /// <summary>
        /// The size presizes both the dictionary and the list; the parameterless constructor passes
        /// 8.
        /// </summary>
        public HashList(int defaultSize)
        {
            _lookuptable = new Dictionary<T, int>(defaultSize);
            _values = new List<T>(defaultSize);
        }

        /// <summary>
        /// Only the list's capacity is read or set; setting it below Count throws
        /// ArgumentOutOfRangeException, as List does.
        /// </summary>
        public Int32 Capacity
        {
            get
            {
                lock (_syncRoot)
                {
                    return _values.Capacity;
                }
            }
            set
            {
                lock (_syncRoot)
                {
                    _values.Capacity = value;
                }
            }
        }

        public Int32 Count
        {
            get { return (_values.Count); }
        }

        public Boolean IsReadOnly
        {
            get { return (false); }
        }

        public T this[Int32 index]
        {
            get
            {
                lock (_syncRoot)
                {
                    return (_values[index]);
                }
            }
        }

        /// <summary>
        /// Looks up the item's index and returns the stored element, which can be a different
        /// instance that the dictionary treats as equal; an absent item throws
        /// KeyNotFoundException.
        /// </summary>
        public T this[T item]
        {
            get
            {
                lock (_syncRoot)
                {
                    return (_values[_lookuptable[item]]);
                }
            }
        }

        /// <summary>
        /// Builds a new list and map from scratch and swaps them in only at the end, so a throw in
        /// a loop leaves the collection unchanged. Kept items are renumbered: five items with from
        /// 1 and count 2 keep the old items 0, 3 and 4 at indices 0, 1 and 2. A from past Count
        /// throws in the first loop; a from + count past the end removes everything from from
        /// onward.
        /// </summary>
        public void RemoveRange(Int32 from, Int32 count)
        {
            lock (_syncRoot)
            {
                List<T> newValues = new List<T>();
                Dictionary<T, Int32> newLookuptable = new Dictionary<T, Int32>();
                for (Int32 i = 0; i < from; i++)
                {
                    Int32 idx = newValues.Count;
                    newValues.Add(_values[i]);
                    newLookuptable.Add(_values[i], idx);
                }
                for (Int32 i = from + count; i < _values.Count; i++)
                {
                    Int32 idx = newValues.Count;
                    newValues.Add(_values[i]);
                    newLookuptable.Add(_values[i], idx);
                }
                _values = newValues;
                _lookuptable = newLookuptable;
            }
        }

        /// <summary>
        /// The list removes matches in place, and the whole map is then rebuilt so that every
        /// surviving item gets its new index; returns how many items were removed.
        /// </summary>
        public Int32 RemoveAll(Predicate<T> match)
        {
            Int32 res;
            lock (_syncRoot)
            {
                res = _values.RemoveAll(match);
                _lookuptable = new Dictionary<T, int>(_values.Count);
                for (Int32 i = 0; i < _values.Count; i++)
                {
                    _lookuptable.Add(_values[i], i);
                }
            }
            return res;
        }

        /// <summary>
        /// The duplicate check runs before either collection changes. The stored index is Count
        /// before the append, which is the new item's position.
        /// </summary>
        public void Add(T item)
        {
            lock (_syncRoot)
            {
                if (_lookuptable.ContainsKey(item))
                    throw new ArgumentException("Item already in collection");
                _lookuptable.Add(item, _values.Count);
                _values.Add(item);
            }
        }

        public void Clear()
        {
            lock (_syncRoot)
            {
                _lookuptable.Clear();
                _values.Clear();
            }
        }

        public Boolean Contains(T item)
        {
            lock (_syncRoot)
            {
                return (_lookuptable.ContainsKey(item));
            }
        }

        /// <summary>
        /// Unlike List.IndexOf, an absent item throws KeyNotFoundException instead of returning -1.
        /// </summary>
        public Int32 IndexOf(T item)
        {
            lock (_syncRoot)
            {
                return (_lookuptable[item]);
            }
        }

        public void CopyTo(T[] array, Int32 arrayIndex)
        {
            _values.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Inserting shifts every later item right by one, so the map is rewritten from index to
        /// the end, which is linear in the items after it.
        /// </summary>
        public void Insert(Int32 index, T item)
        {
            lock (_syncRoot)
            {
                _values.Insert(index, item);
                for (Int32 i = index; i < _values.Count; i++)
                    _lookuptable[_values[i]] = i;
            }
        }

        /// <summary>
        /// After RemoveAt the later items move down one place, and the loop renumbers them;
        /// removing "b" from [a, b, c] leaves c at index 1.
        /// </summary>
        public Boolean Remove(T item)
        {
            lock (_syncRoot)
            {
                // -1 marks an absent item so it returns false without touching either collection.
                Int32 index = !_lookuptable.ContainsKey(item) ? -1 : _lookuptable[item];
                if (index == -1)
                    return false;
                _values.RemoveAt(index);
                _lookuptable.Remove(item);
                for (Int32 i = index; i < _values.Count; i++)
                    _lookuptable[_values[i]] = i;
                return true;
            }
        }

        /// <summary>
        /// Enumerates the list directly, so changing the collection during enumeration makes the
        /// enumerator throw, as List does.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return (_values.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (_values.GetEnumerator());
        }
    }

    /// <summary>
    /// A FIFO queue that accepts repeated items, with a set holding each distinct queued item once
    /// so Contains does not scan the queue.
    /// </summary>
    public class HashQueue<T> : ICollection, IEnumerable<T>
    {
        private readonly Object _syncRoot = new Object();

        private HashSet<T> _lookuptable;
        private Queue<T> _values;

        public HashQueue() : this(8)
        {
        }

        public HashQueue(int defaultSize)
        {
            _lookuptable = new HashSet<T>();
            _values = new Queue<T>(defaultSize);
        }

        public Int32 Count
        {
            get { return (_values.Count); }
        }

        public Object SyncRoot
        {
            get { return (_syncRoot); }
        }

        /// <summary>
        /// The methods lock SyncRoot internally; a caller that needs several calls to act as one
        /// can lock the same SyncRoot object.
        /// </summary>
        public bool IsSynchronized
        {
            get { return (false); }
        }

        public void Enqueue(T item)
        {
            lock (_syncRoot)
            {
                // HashSet.Add ignores an item that is already present while the queue still takes
                // it. Dequeue keeps the item in the set while another copy is still queued.
                _lookuptable.Add(item);
                _values.Enqueue(item);
            }
        }

        /// <summary>
        /// An empty queue makes Queue.Dequeue throw InvalidOperationException. Checking the
        /// remaining queue is linear in Count. Example: after enqueuing x, y, x, the first Dequeue
        /// returns x, but Contains(x) stays true until the third Dequeue removes the last copy.
        /// </summary>
        public T Dequeue()
        {
            lock (_syncRoot)
            {
                T res = _values.Dequeue();
                if (!_values.Contains(res))
                    _lookuptable.Remove(res);
                return res;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException on an empty queue.
        /// </summary>
        public T Peek()
        {
            return (_values.Peek());
        }


        public void Clear()
        {
            lock (_syncRoot)
            {
                _lookuptable.Clear();
                _values.Clear();
            }
        }

        public Boolean Contains(T item)
        {
            lock (_syncRoot)
            {
                return (_lookuptable.Contains(item));
            }
        }

        public void CopyTo(T[] array, Int32 arrayIndex)
        {
            _values.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return (_values.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (_values.GetEnumerator());
        }

        /// <summary>
        /// The non-generic ICollection copy, delegated to the queue's own implementation.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            ((ICollection)_values).CopyTo(array, index);
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>
        /// The name becomes the exception's ParamName; the class constraint keeps value types from
        /// using these guards.
        /// </summary>
        public static void ThrowIfNull<T>(this T data, string name) where T : class
        {
            if (data == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void ThrowIfNull<T>(this T data) where T : class
        {
            if (data == null)
            {
                throw new ArgumentNullException();
            }
        }
    }



    /// <summary>
    /// Every comparison here is ordinal and ignores case, and only Path.DirectorySeparatorChar
    /// counts as a separator.
    /// </summary>
    public class PathUtils
    {
        public static string ROOTCHAR = new string(Path.DirectorySeparatorChar, 1);

        /// <summary>
        /// True when s1 begins with s2, ignoring case; a shorter s1 returns false before comparing.
        /// This is a plain text prefix, so "ab" starts with "a".
        /// </summary>
        public static bool StartsWith(string s1, string s2)
        {
            if (s1.Length < s2.Length)
                return false;

            return String.Compare(s2, 0, s1, 0, s2.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// All trailing separators are stripped before comparing, so "a" and "a" followed by a
        /// separator are equal, and a lone separator becomes the empty string.
        /// </summary>
        public static bool PathsAreEqual(string path1, string path2)
        {
            path1 = path1.EndsWith(ROOTCHAR) ? path1.TrimEnd(Path.DirectorySeparatorChar) : path1;
            path2 = path2.EndsWith(ROOTCHAR) ? path2.TrimEnd(Path.DirectorySeparatorChar) : path2;

            return path1.Length == path2.Length && String.Compare(path1, path2, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// The arguments are swapped: true when path1 is path2 or lies inside it.
        /// </summary>
        public static bool IsWithinPath(string path1, string path2)
        {
            return IsSubPathOrSelf(path2, path1);
        }

        /// <summary>
        /// Strictly below: equal lengths return false without comparing, so a path is never its own
        /// sub path. The character right after superPath must be a separator, so "ab" is not under
        /// "a".
        /// </summary>
        public static bool IsSubPath(string superPath, string subPath)
        {
            if (subPath == null || superPath == null || subPath.Length == superPath.Length)
            {
                return false;
            }

            return subPath.Length > superPath.Length
                && subPath[superPath.Length] == Path.DirectorySeparatorChar
                && String.Compare(subPath, 0, superPath, 0, superPath.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Either path being null or empty gives false. A superPath that ends in a separator fails
        /// the boundary check, because the character after it is not a separator, so paths should
        /// be passed without trailing separators, as PathCollection stores them.
        /// </summary>
        public static bool IsSubPathOrSelf(string superPath, string subPath)
        {
            if (String.IsNullOrEmpty(superPath) || String.IsNullOrEmpty(subPath))
            {
                return false;
            }

            if (subPath.Length == superPath.Length)
            {
                return String.Compare(subPath, superPath, StringComparison.OrdinalIgnoreCase) == 0;
            }

            return subPath.Length > superPath.Length
                && subPath[superPath.Length] == Path.DirectorySeparatorChar
                && String.Compare(subPath, 0, superPath, 0, superPath.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// True when the paths are equal or either one contains the other; the first call covers
        /// path2 inside path1 and the second covers path1 inside path2.
        /// </summary>
        public static bool AreIntersectingPaths(string path1, string path2)
        {
            return IsSubPathOrSelf(path1, path2) || IsSubPath(path2, path1);
        }
    }

    /// <summary>
    /// Holds paths with trailing separators trimmed, in an ArrayList sorted by
    /// CaseInsensitiveComparer.DefaultInvariant and with no two entries equal when case is ignored;
    /// every binary search relies on that order.
    /// </summary>
    public class PathCollection : IEnumerable
    {
        private static readonly char[] _slash = new char[] { Path.DirectorySeparatorChar };

        private ArrayList _paths = new ArrayList();

        /// <summary>
        /// Returns the backing list itself, not a copy.
        /// </summary>
        public ICollection Paths
        {
            get { return (_paths); }
        }

        /// <summary>
        /// Copies the entries in the same order, so the clone is already sorted and is independent
        /// of the original.
        /// </summary>
        public PathCollection Clone()
        {
            PathCollection pc = new PathCollection();
            pc._paths.AddRange(_paths);
            return pc;
        }

        /// <summary>
        /// BinarySearch returns the bitwise complement of the insertion point when the path is
        /// absent. Example: in ["a", "c"], adding "b" gives ~1 = -2, and ~(-2) = 1 inserts it
        /// between them. An entry differing only in case returns false.
        /// </summary>
        public bool Add(string path)
        {
            path = path.TrimEnd(_slash);

            int index = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);

            if (index >= 0)
                return false;

            int insertAt = ~index;

            _paths.Insert(insertAt, path);
            return true;
        }

        /// <summary>
        /// Matches ignore case, so this removes the stored entry whatever case it was stored in.
        /// </summary>
        public bool Remove(string path)
        {
            path = path.TrimEnd(_slash);

            int index = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);

            if (index >= 0)
            {
                _paths.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The result keeps a reference to the live list and a fixed index, so it should be used
        /// before the collection is changed again.
        /// </summary>
        public PathSearchResult Find(string path)
        {
            path = path.TrimEnd(_slash);
            int searchResult = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);
            return new PathSearchResult(path, _paths, searchResult);
        }

        public bool PathExists(string path)
        {
            path = path.TrimEnd(_slash);
            int searchResult = _paths.BinarySearch(path, CaseInsensitiveComparer.DefaultInvariant);
            return searchResult >= 0;
        }

        /// <summary>
        /// Each element is cast to string, so a non-string element throws InvalidCastException;
        /// duplicates are skipped by Add.
        /// </summary>
        public void AddRange(IEnumerable other)
        {
            foreach (string path in other)
            {
                Add(path);
            }
        }

        public void Clear()
        {
            _paths.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return (_paths.GetEnumerator());
        }

        /// <summary>
        /// Both lists are sorted, so equal counts and equal entries at each index mean the same set
        /// of paths. Case matters here, so collections holding "A" and "a" differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            PathCollection other = obj as PathCollection;
            if (other != null && _paths.Count == other._paths.Count)
            {
                for (var i = 0; i < _paths.Count; i++)
                {
                    // This is a text comparison of the stored strings.
                    if (!Equals(_paths[i], other._paths[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Holds one search: the trimmed path, the sorted list it searched, and the BinarySearch
    /// result, which is the match index or the complement of the insertion point.
    /// </summary>
    public struct PathSearchResult
    {
        private string _searchPath;
        private ArrayList _allPaths;
        private int _searchResult;

        public bool IsExactMatch { get { return (_searchResult >= 0); } }
        /// <summary>
        /// Every stored ancestor of the search path, with the path itself first when it is stored.
        /// </summary>
        public ICollection SuperPaths { get { return FindSuperPaths(false, true); } }
        /// <summary>
        /// The first proper ancestor found scanning backward from the search point, or null.
        /// </summary>
        public string FirstSuperPath { get { foreach (string superPath in FindSuperPaths(true, false))return (superPath); return (null); } }
        /// <summary>
        /// Every stored descendant of the search path, not including the path itself.
        /// </summary>
        public ICollection SubPaths { get { return FindSubPaths(false, true); } }
        public string FirstSubPath { get { foreach (string subPath in FindSubPaths(true, false))return (subPath); return (null); } }

        internal PathSearchResult(string searchPath, ArrayList allPaths, int searchResult)
        {
            _searchPath = searchPath;
            _allPaths = allPaths;
            _searchResult = searchResult;
        }

        /// <summary>
        /// The match index, or the insertion point when there is no match; in ["a", "c"] a search
        /// for "b" gives -2, so the point is 1.
        /// </summary>
        private int FindPoint
        {
            get { return (!IsExactMatch ? ~_searchResult : _searchResult); }
        }

        /// <summary>
        /// Returns the exact match when one is stored, since the forward scan starts at it;
        /// otherwise returns the first descendant, or null.
        /// </summary>
        public string FindSelfOrFirstSubPath()
        {
            foreach (string subPath in FindSubPaths(true, true))
                return (subPath);
            return (null);
        }

        /// <summary>
        /// Returns the exact match when one is stored, since it is added before the scan; otherwise
        /// returns the nearest ancestor found scanning backward, or null.
        /// </summary>
        public string FindSelfOrFirstSuperPath()
        {
            foreach (string superPath in FindSuperPaths(true, true))
                return (superPath);
            return (null);
        }

        /// <summary>
        /// An empty search path gives an empty result. Ancestors sort before the search point, so
        /// the scan walks backward from just before it.
        /// </summary>
        private ICollection FindSuperPaths(bool stopAtFirst, bool includeSelf)
        {
            ArrayList superPaths = new ArrayList();
            if (_searchPath.Length > 0)
            {
                if (includeSelf && IsExactMatch)
                {
                    superPaths.Add(_searchPath);
                }
                // Any ancestor is a prefix of the search path and so shares its first character;
                // the first stored path with a different first character, ignoring case, ends the
                // scan.
                char firstChar = Char.ToLower(_searchPath[0]);
                for (int searchIndex = FindPoint - 1; searchIndex >= 0; searchIndex--)
                {
                    string path = (string)_allPaths[searchIndex];
                    if (path.Length == 0 || Char.ToLower(path[0]) != firstChar)
                    {
                        break;
                    }
                    if (PathUtils.IsSubPathOrSelf(path, _searchPath))
                    {
                        superPaths.Add(path);
                        if (stopAtFirst)
                        {
                            break;
                        }
                    }
                }
            }
            return (superPaths);
        }

        /// <summary>
        /// Scans forward from the search point and collects paths that are the search path or lie
        /// inside it.
        /// </summary>
        private ICollection FindSubPaths(bool stopAtFirst, bool includeSelf)
        {
            ArrayList subPaths = new ArrayList();
            int fp = FindPoint;
            // Steps past the exact match itself when the caller excludes it.
            if (!includeSelf && IsExactMatch)
            {
                fp++;
            }
            for (int searchIndex = fp; searchIndex < _allPaths.Count; searchIndex++)
            {
                string path = (string)_allPaths[searchIndex];
                // Children sort after their parent, so the scan stops at the first path that does
                // not start with it. A name like "a b" sorting between "a" and "a\b" is skipped.
                if (PathUtils.IsSubPathOrSelf(_searchPath, path))
                {
                    subPaths.Add(path);
                    if (stopAtFirst)
                    {
                        break;
                    }
                }
                else if (!PathUtils.StartsWith(path, _searchPath))
                {
                    break;
                }
            }
            return (subPaths);
        }
    }
}
