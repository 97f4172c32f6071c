/*
 * Restores data from an archive identified by a Cid: the archive is unpacked to a temporary file
 * and opened with an unzipper, and its "-xml-" entry is loaded as an XML document that callers
 * walk as a tree of nodes. The root node owns the document, environment, Cid, unzipper and
 * temporary file. Child nodes keep only their parent and element, and reach those shared objects
 * through the properties, which walk up the parent chain. Children are enumerated with
 * getFirstChild followed by repeated getNextChild. Close releases the root's unzipper and
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.IO;
using psacontentfile;
using psadumpschema;

namespace psadumpagent
{
    public class RestoreNode : PSA.mailmng.IRestoreNode
    {
        private XmlDocument m_xmlDoc;
        protected XmlElement m_xml;
        protected RestoreEnv m_env;
        protected int m_childIndex;
        protected String m_childName;
        private PSAUnZipper m_unzipper;
        private RestoreNode m_parent;
        private Cid m_cid;
        private String m_tempFileName;

        /// <summary>
        /// Builds a root node and throws InvalidOperationException when the archive has no "-xml-"
        /// entry.
        /// </summary>
        public RestoreNode(Cid cid, RestoreEnv env)
        {
            if (cid == null) throw new ArgumentNullException("cid");
            if (env == null) throw new ArgumentNullException("env");
            
            // m_env must be set before the Env property is read below, because with no parent Env
            // returns m_env.
            m_env = env;
            m_cid = cid;
            m_unzipper = new PSAUnZipper();
            m_tempFileName = CommonEnv.GetTempFileName();
            Env.UnpackCidToFile(cid, m_tempFileName);
            m_unzipper.open(m_tempFileName);
            if (m_unzipper.locateFile("-xml-", true))
            {
                m_xmlDoc = m_unzipper.readXml();
                m_xml = m_xmlDoc.DocumentElement;
            }
            else
                throw new InvalidOperationException("Cannot locate xml entry in archive file!");
        }

        /// <summary>
        /// A child node's own document, environment, Cid, unzipper and temporary file fields stay
        /// null, so Close on a child does nothing.
        /// </summary>
        protected RestoreNode(RestoreNode parent, XmlElement xml)
        {
            m_parent = parent;
            m_xml = xml;
        }

        protected XmlDocument XmlDocument { get { return m_parent != null ? m_parent.XmlDocument : m_xmlDoc; } }
        protected RestoreEnv Env { get { return m_parent != null ? m_parent.Env : m_env; } }
        public Cid Cid { get { return m_parent != null ? m_parent.Cid : m_cid; } }
        protected PSAUnZipper Unzipper { get { return m_parent != null ? m_parent.Unzipper : m_unzipper; } }
        
        #region IRestoreNode Members

        public void extractDir(string arcName, string toDir)
        {
            Env.addDebug(String.Format("RestoreNode: extract dir '{0}' to '{1}'", arcName, toDir));
            string[] entries = Unzipper.ExtractDir(arcName, toDir);
            Env.addDebug(String.Format("RestoreNode: extracted '{0}' files", entries.Length), String.Join("\n", entries));
        }

        /// <summary>
        /// When extracted is non-null, the extracted entry names are appended to it.
        /// </summary>
        public void extractDir(string arcName, string toDir, ArrayList extracted)
        {
            Env.addDebug(String.Format("RestoreNode: extract dir '{0}' to '{1}'", arcName, toDir));
            string[] entries = Unzipper.ExtractDir(arcName, toDir);
            Env.addDebug(String.Format("RestoreNode: extracted '{0}' files", entries.Length), String.Join("\n", entries));
            if (extracted != null)
            {
                extracted.AddRange(entries);
            }
        }

        public void extractFile(string arcName, string toFile)
        {
            Env.addDebug(String.Format("RestoreNode: extract file '{0}' to '{1}'", arcName, toFile));
            Unzipper.ExtractToFile(arcName, toFile);
        }

        /// <summary>
        /// The scan skips non-element nodes such as text and comments. For children [text, a, b,
        /// a], getFirstChild("a") stops at index 1, then getNextChild returns index 3 and then
        /// null. Index and name are stored on this node, so only one enumeration per node can run
        /// at a time.
        /// </summary>
        public PSA.mailmng.IRestoreNode getFirstChild(string name)
        {
            m_childName = name;
            if (m_xml != null)
            {
                m_childIndex = 0;
                while (m_childIndex < m_xml.ChildNodes.Count)
                {
                    XmlNode child = m_xml.ChildNodes.Item(m_childIndex);
                    if (child.NodeType == XmlNodeType.Element && child.Name == m_childName)
                        return new RestoreNode(this, (XmlElement)child);
                    m_childIndex++;
                }
            }
            return null;
        }

        /// <summary>
        /// Resumes one past the last match. If getFirstChild was never called, m_childName is null,
        /// so no element matches and null is returned.
        /// </summary>
        public PSA.mailmng.IRestoreNode getNextChild()
        {
            if (m_xml != null)
            {
                m_childIndex++;
                while (m_childIndex < m_xml.ChildNodes.Count)
                {
                    XmlNode child = m_xml.ChildNodes.Item(m_childIndex);
                    if (child.NodeType == XmlNodeType.Element && child.Name == m_childName)
                        return new RestoreNode(this, (XmlElement)child);
                    m_childIndex++;
                }
            }
            return null;
        }

        public string getAttribute(string name)
        {
            return m_xml != null ? m_xml.GetAttribute(name) : null;
        }
        
        #endregion

        public virtual void Close()
        {
            if (m_unzipper != null)
                m_unzipper.close();
            m_unzipper = null;
            // The temporary file name is cleared only after a successful delete. A failed delete
            // is passed to ignoreException instead of being thrown.
            if (m_tempFileName != null)
            {
                try
                {
                    File.Delete(m_tempFileName);
                    m_tempFileName = null;
                }
                catch (Exception ex)
                {
                    Env.ignoreException(ex);
                }
            }
        }
    }
}
