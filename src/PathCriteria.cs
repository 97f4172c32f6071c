/*
 * Builds path-matching criteria from XML elements and turns them back into XML. A directory
 * element gives a case-insensitive directory equality test; a pattern element gives a regex or
 * wildcard test on the name. Wildcards are converted to anchored, case-insensitive regexes but
 * keep their original text, which is what their descriptions show. A criterion written out by
 * XmlRepresentetion therefore parses back through CreateCriteria to the same kind.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace psadumpagent
{
	public class PathCriteria
	{
		public static IPathCriteria CreateCriteria(XmlElement element)
		{
			if ("directory" == element.Name)
			{
				return new SimpleDirectoryPathCriteria(element.InnerText);
			}
			else if ("pattern" == element.Name)
			{
				// A pattern without a type attribute is treated as a regex; an unknown type value
				// throws.
				if (null != element.Attributes["type"])
				{
					switch (element.Attributes["type"].Value)
					{
						case "regex":
							return new FileNameRegexCriteria(element.InnerText, RegexOptions.Compiled);
						case "wildcard":
							return new FileNameWildcardCriteria(element.InnerText, RegexOptions.Compiled);
						default:
							throw new ApplicationException("Incorrect 'type' attribute");
					}
				}
				else
					return new FileNameRegexCriteria(element.InnerText, RegexOptions.Compiled);
			}
			else
			{
				throw new ArgumentException(string.Format("Unexpected '{0}' element", element.Name), "element");
			}
		}

        public static bool IsSympleFileCreteria(IPathCriteria criteria)
        {
            // The wildcard check must come first because FileNameWildcardCriteria derives from
            // FileNameRegexCriteria and would otherwise report false; any other criterion,
            // including a directory one, throws.
            if (criteria is FileNameWildcardCriteria)
                return true;
            else if (criteria is FileNameRegexCriteria)
                return false; //In expected that in complex cases we must to walk all files.
            else
                throw new ArgumentException("Unexpected type of criteria", "criteria"); 
        }
	}

	public class SimpleDirectoryPathCriteria : IPathCriteria
	{
        public string m_path;

		public SimpleDirectoryPathCriteria(string path)
		{
			if (null == path)
				throw new ArgumentNullException("path");
				
			// Whitespace-only paths are rejected, though the stored value keeps its original
			// spacing.
			if (0 == path.Trim().Length)
				throw new ArgumentException("Path is empty", "path");
				
			m_path = path;
		}

		#region Static implementations
		private static bool AreDirsEquals(string dir1, string dir2)
		{
			System.Diagnostics.Debug.Assert(object.ReferenceEquals(dir1,null) ? true : dir1.Length > 0);
			System.Diagnostics.Debug.Assert(object.ReferenceEquals(dir2,null) ? true : dir2.Length > 0);
			
			if (object.ReferenceEquals(dir1, dir2))
				return true;

			if (null == dir1 || null == dir2)
				return false;
			// Both sides are lowercased and one trailing slash or backslash is dropped, so
			// "C:\Data\" matches "c:\data". Inner separators are not normalised, so "c:/data" and
			// "c:\data" differ. Both strings must be non-empty, as the asserts state, and two
			// nulls count as equal.
			string path1 = dir1.ToLower();
			if (path1[path1.Length - 1] == '\\' || path1[path1.Length - 1] == '/')
				path1 = path1.Substring(0, path1.Length - 1);
			
			string path2 = dir2.ToLower();
			if (path2[path2.Length - 1] == '\\' || path2[path2.Length - 1] == '/')
				path2 = path2.Substring(0, path2.Length - 1);
			
			return (path1 == path2);
		}
		#endregion
		
		public bool IsMatch(string path)
		{
			return AreDirsEquals(m_path, path);
		}
		
		public string Description
		{
			get
			{
				return this.m_path;
			}
		}
		
		public string StringRepresentation
		{
			get
			{
				return this.m_path;
			}
		}
		
		public string XmlRepresentetion 
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<directory/>");
				doc.DocumentElement.InnerText = m_path;
				return doc.DocumentElement.OuterXml;
			}
		}
	}

	public class FileNameRegexCriteria : IPathCriteria
	{
		protected Regex m_regex;
		protected FileNameRegexCriteria(Regex regex)
		{
			if (null == regex)
				throw new ArgumentNullException("regex");
			m_regex = regex;
		}
		
		public FileNameRegexCriteria(string pattern, RegexOptions options) : this(new Regex(pattern,options))
		{
			
		}
		
		/// <summary>
		/// Passes no options, so unlike the criteria created from XML this one is case-sensitive
		/// and not compiled.
		/// </summary>
		public FileNameRegexCriteria(string pattern) : this(new Regex(pattern))
        {
		}

		public bool IsMatch(string path)
		{
			return m_regex.IsMatch(path);
		}
		
		public virtual string Description
		{
			get
			{
                return "Regex=" + m_regex.ToString();
			}
		}
		
		public string StringRepresentation
		{
			get
			{
				return m_regex.ToString();
			}
		}
		
		public virtual string XmlRepresentetion
		{
			get 
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<pattern/>");
				doc.DocumentElement.InnerText = m_regex.ToString();
				doc.DocumentElement.SetAttribute("type", "regex");
				return doc.DocumentElement.OuterXml;
			}
		}
	}
	
	public class FileNameWildcardCriteria : FileNameRegexCriteria
	{
		public FileNameWildcardCriteria(string pattern, RegexOptions options) : base(new Wildcard(pattern,options))
		{
		}
		
		public FileNameWildcardCriteria(string pattern) : base(new Wildcard(pattern))
        {
		}		
		
		public override string Description
		{
			get 
			{
                return "Wildcard=" + m_regex.ToString();
			}
		}		
		
		public override string XmlRepresentetion
		{
			get 
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<pattern/>");
				// m_regex is a Wildcard here, whose ToString gives the original wildcard text, so
				// the element keeps the pattern as it was written.
				doc.DocumentElement.InnerText = m_regex.ToString();
				doc.DocumentElement.SetAttribute("type", "wildcard");
				return doc.DocumentElement.OuterXml;
			}
		}		
	}
	
	public class Wildcard : Regex 
	{
		string m_pattern;
		/// <summary>
		/// IgnoreCase is always added, so wildcard matching is case-insensitive whatever options
		/// are passed.
		/// </summary>
		public Wildcard(string pattern) : base(DoEscape(pattern), RegexOptions.IgnoreCase) 
		{
			m_pattern = pattern;
		}
		public Wildcard(string pattern, RegexOptions options) : base(DoEscape(pattern), options | RegexOptions.IgnoreCase) 
		{
			m_pattern = pattern;
        }
		/// <summary>
		/// Escape first, then restore the wildcards and anchor the whole name: "*.log" becomes
		/// "^.*\.log$". "?" maps to ".?", so it also matches zero characters.
		/// </summary>
		private static string DoEscape(string pattern) 
		{
			pattern = Regex.Escape(pattern);
			pattern = pattern.Replace("\\*", ".*");
			pattern = pattern.Replace("\\?", ".?");
			return "^" + pattern + "$";
		}
		public string Pattern  
		{
			get { return m_pattern; }
		}
		/// <summary>
		/// Returning the original pattern instead of the escaped regex is what Description,
		/// StringRepresentation and the XML of FileNameWildcardCriteria rely on.
		/// </summary>
		public override string ToString() 
		{
			return m_pattern;
		}
	}
}
