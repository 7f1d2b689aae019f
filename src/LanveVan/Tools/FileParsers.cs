/*
 * Reads and writes a priority file-type list stored one entry per line.
 */
using System;
using System.IO;
using System.Collections;

using Gardalia.Objects;

namespace LanveVan.Tools
{
	/// <summary>
	/// Summary description for FileParsers.
	/// </summary>
	public class FileParsers
	{
		public FileParsers()
		{}

		public static PriorityFileType[] ParsePriorityFileTypes(string filepath)
		{
			try
			{
				ArrayList pfts = new ArrayList();

				using(StreamReader s = new StreamReader(new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read)))
				{
					string currentLine;
					while(s.Peek() > 0) 
					{
						currentLine = s.ReadLine();

						//Split on '|'
						string[] tok = currentLine.Split('|');
						// A line must split into exactly three fields, as in "5|jpg,png|Images":
						// priority 5, list {"jpg","png"}, type "Images". Any other line is
						// skipped.
						if(tok.Length != 3)
							continue;

					
						// A non-numeric priority throws, and the catch below then returns an empty
						// array, dropping entries already read.
						int priority = int.Parse(tok[0]);
						ArrayList al = new ArrayList(tok[1].Split(','));
						string type = tok[2];

						pfts.Add(new PriorityFileType(priority, type, al));
					}
				}

				return (PriorityFileType[])pfts.ToArray(typeof(PriorityFileType));
			}
			catch
			{
				return new PriorityFileType[0];
			}
		}

		public static void WritePriorityFileTypes(string filepath, PriorityFileType[] filetypes)
		{
			// FileMode.Create replaces any existing file with the given entries.
			using(StreamWriter s = new StreamWriter(new FileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.None)))
			{
				foreach(PriorityFileType l in filetypes)
					s.WriteLine(l.ToString());
			}
		}
	}
}
