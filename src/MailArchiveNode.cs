/*
 * Builds a tree of XML elements describing archived content and, when caching is on, packs added
 * files and directories into one uncompressed temporary zip. The root node owns the XmlDocument,
 * the DumpEnv, the zipper and the temp file name. Child nodes from createNode hold only their own
 * element and resolve XmlDocument, DumpEnv and Zipper by walking up their parents. Without a
 * zipper, additions go to the doAppend methods, which have empty bodies. Closing can store the XML
 * in the zip, then closes the zip and moves it to a target (CloseToFile) or passes it to
 * doAppendFile (Close), and finally deletes the temp file.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using psacontentfile;
using psabackupcommon;
using PSA.mailmng;

namespace psadumpagent
{
    public class MailArchiveNode: IArchiveNode
    {
        /// <summary>
        /// Entry name under which the XML document is stored inside the zip.
        /// </summary>
        public const string XML_DATA = "-xml-";

        XmlDocument m_xmlDoc;
        XmlElement m_xml;

        DumpEnv m_env;
        bool m_saveXml;
        PSAZipper m_ziper;
        MailArchiveNode m_parent;
        /// <summary>
        /// Set only on a root node built with cacheFiles. doStdClose clears it.
        /// </summary>
        string m_tempFileName; // temp zip file name with content

        public MailArchiveNode(DumpEnv env, bool cacheFiles, bool saveXml)
        {
            if (env == null)
                throw new ArgumentNullException("env");
            m_env = env;
            m_xmlDoc = new XmlDocument();
            // The document element is "dump" with a single "content" child. The root's m_xml is
            // that content element, so setAttribute and appendChild on the root act on it.
            m_xmlDoc.AppendChild(m_xmlDoc.CreateElement("dump")); // append document element
            m_xml = m_xmlDoc.CreateElement("content");
            m_xmlDoc.DocumentElement.AppendChild(m_xml);

            m_saveXml = saveXml;
            m_parent = null;
            // Without cacheFiles, m_ziper stays null and Zipper returns null for the whole tree,
            // so every append goes to the empty doAppend methods.
            if (cacheFiles)
            {
                m_tempFileName = CommonEnv.GetTempFileName();
                // The zip is created in the temp file's directory under the temp file's name, with
                // no compression.
                m_ziper = new PSAZipper(
                    Path.GetDirectoryName(m_tempFileName),
                    Path.GetFileName(m_tempFileName),
                    string.Empty,
                    CompressionLevel.none, 0);
            }
        }

        protected MailArchiveNode(MailArchiveNode parent, string name)
        {
            if (parent == null)
                throw new ArgumentNullException("parent");
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException("name");
            m_parent = parent;
            // The element is created by the shared document but not attached anywhere until a
            // node's appendChild adds it. m_env and m_ziper stay null on a child.
            m_xml = XmlDocument.CreateElement(name);
        }

        public XmlDocument XmlDocument
        {
            get
            {
                // Each level of nesting adds one hop up to the root.
                if (m_parent != null)
                    return m_parent.XmlDocument;
                else
                    return m_xmlDoc;
            }
        }

        public DumpEnv DumpEnv
        {
            get
            {
                if (m_parent != null)
                    return m_parent.DumpEnv;
                else
                    return m_env;
            }
        }

        protected XmlElement XmlElement
        {
            get
            {
                return m_xml;
            }
        }

        /// <summary>
        /// Only the root holds a zipper. Once Close or CloseToFile sets it to null, later appends
        /// on any node go to the doAppend paths.
        /// </summary>
        protected PSAZipper Zipper
        {
            get
            {
                if (m_parent != null)
                    return m_parent.Zipper;
                else
                    return m_ziper;
            }
        }


        protected MailArchiveNode createChildArchiveNode(MailArchiveNode parent, string name)
        {
            return new MailArchiveNode(parent, name);
        }

        public void setAttribute(string name, string val)
        {
            m_xml.SetAttribute(name, val);
        }

        public void appendDir(string arcName, string dirName)
        {
            if (Zipper != null)
            {
                DumpEnv.addDebug(string.Format("ArchiveNode :zip addDir '{0}' at '{1}'", arcName, dirName));
                Zipper.addDirContentToZip(arcName, dirName, null);
            }
            else
            {
                DumpEnv.addDebug(string.Format("ArchiveNode :addDir '{0}' at '{1}'", arcName, dirName));
                doAppendDir(arcName, dirName);
            }
        }

        /// <summary>
        /// Empty and non-virtual, so with no zipper a directory append only writes the debug line.
        /// </summary>
        protected void doAppendDir(string arcName, string dirName)
        {
        }

        public void appendDir(string arcName, string dirName, string[] ignoreDirs)
        {
            if (Zipper != null)
            {
                DumpEnv.addDebug(string.Format("ArchiveNode:zip addDir '{0}' at '{1}'", arcName, dirName));
                Zipper.addDirContentToZip(arcName, dirName, ignoreDirs);
            }
            else
            {
                DumpEnv.addDebug(string.Format("ArchiveNode: addDir '{0}' at '{1}'", arcName, dirName));
                doAppendDirEx(arcName, dirName, ignoreDirs);
            }
        }

        protected void doAppendDirEx(string arcName, string dirName, string[] ignoreDirs)
        {
        }

        public void appendFile(string arcName, string fileName)
        {
            if (Zipper != null)
            {
                DumpEnv.addDebug(string.Format("ArchiveNode:zip addFile '{0}' at '{1}'", arcName, fileName));
                Zipper.addFileToZip(arcName, fileName);
            }
            else
            {
                DumpEnv.addDebug(string.Format("ArchiveNode addFile '{0}' at '{1}'", arcName, fileName));
                doAppendFile(arcName, fileName);
            }
        }

        protected void doAppendFile(string arcName, string fileName)
        {
        }

        // childNode must be created by XmlDocument ( so you cannot write something like <el><child/></el> )
        public void appendChild(IArchiveNode node)
        {
            // The cast throws if node is not a MailArchiveNode. If the element is already attached
            // elsewhere, XmlNode.AppendChild moves it here.
            m_xml.AppendChild(((MailArchiveNode)node).m_xml);
        }

        public IArchiveNode createNode(string name)
        {
            // The child shares this node's document, environment and zipper through the parent
            // chain.
            return createChildArchiveNode(this, name);
        }


        public void CloseToFile(string fileName)
        {
            // A child first forwards to its parent, so the call reaches the root, which does the
            // zip work. The child's own m_ziper and m_tempFileName are null, so the rest does
            // nothing for it.
            if (m_parent != null)
                m_parent.CloseToFile(fileName);
            if (m_ziper != null)
            {
                if (m_saveXml)
                {
                    // The XML is added before close so it ends up inside the archive.
                    m_ziper.addXmlToZip(XML_DATA, XmlDocument);
                }
                m_ziper.close();
                if (!string.IsNullOrEmpty(fileName))
                {
                    // Files[0] is taken as the archive to move. With a null or empty fileName the
                    // archive is not moved.
                    FileUtils.MoveFile(Path.Combine(m_ziper.Path, m_ziper.Files[0]), fileName);
                }
                // Clearing the zipper makes a second close skip these steps.
                m_ziper = null;
            }
            doStdClose();
        }

        protected void doStdClose()
        {
            // A failed delete is passed to ignoreException and does not stop the close. The field
            // is cleared anyway, so the delete is not retried.
            if (m_tempFileName != null)
            {
                try
                {
                    FileUtils.DeleteFile(m_tempFileName);
                }
                catch (Exception e)
                {
                    // OK ignore
                    DumpEnv.ignoreException(e);
                }
                m_tempFileName = null;
            }
        }

        public virtual void Close()
        {
            if (m_ziper != null)
            {
                if (m_saveXml)
                {
                    m_ziper.addXmlToZip(XML_DATA, XmlDocument);
                }
                m_ziper.close();
                // Passes the closed archive to doAppendFile under the name "arc". Unlike
                // CloseToFile, Close is virtual.
                doAppendFile("arc", Path.Combine(m_ziper.Path, m_ziper.Files[0]));
                m_ziper = null;
            }
            doStdClose();
        }


        #region Private

        /// <summary>
        /// A match needs equal length and the same full path after turning alternate separators
        /// into the primary one. The comparison uses String.Compare's culture-sensitive,
        /// case-sensitive rules. For example, on Windows "C:/a/b" matches "C:\a\b". There is no
        /// prefix matching.
        /// </summary>
        public static bool isIgnored(string fileName, string[] ignored)
        {
            if (ignored != null && ignored.Length > 0)
            {
                foreach (string ignoredFileName in ignored)
                {
                    if (ignoredFileName.Length == fileName.Length &&
                        String.Compare(fileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar),
                        ignoredFileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)) == 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists this directory's files first, then each non-ignored subdirectory followed by its
        /// own contents, depth first. Directories themselves are in the result. An ignored
        /// subdirectory drops its whole subtree. Paths have the form Directory.GetFiles returns, so
        /// ignore entries must use the same root form to match.
        /// </summary>
        public static string[] GetInclude(string path, string[] ignoreDirs)
        {
            List<string> includeFiles = new List<string>();

            foreach (string filePath in Directory.GetFiles(path))
            {
                if (!isIgnored(filePath, ignoreDirs))
                    includeFiles.Add(filePath);
            }

            foreach (string subPath in Directory.GetDirectories(path))
            {
                if (!isIgnored(subPath, ignoreDirs))
                {
                    includeFiles.Add(subPath);
                    includeFiles.AddRange(GetInclude(subPath, ignoreDirs));
                }
            }
            return includeFiles.ToArray();
        }
        #endregion
    }
}
