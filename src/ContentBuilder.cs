/*
 * Attaches backup content references (Cid entries) to schema objects and creates those Cids by
 * handing directories, files or lines of text to the DumpEnv repository calls. The target object
 * is reached through reflection on a public field named "content". Overloads cascade down to one
 * full form each, passing null for the include/exclude filters and credentials they omit. The full
 * form turns null credentials into empty strings. FileNameStructureCreator supplies the storage
 * path and content file name from an owner object and a prefix. Most Add...ToContent methods build
 * the Cid for the owner first, then append it to a possibly different target object, and drop a
 * null Cid without attaching it.
 */
using System;
using System.IO;
using psadumpschema;
using psadumpschema.Types;
using CidType = psadumpschema.Types.CidType;

namespace psadumpagent
{
    public class ContentBuilder
    {
        protected readonly DumpEnv m_dumpEnv;
        protected readonly FileNameStructureCreator m_fsCreator;

        public ContentBuilder(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
        {
            m_dumpEnv = dumpEnv;
            m_fsCreator = fsCreator;
        }

        /// <summary>
        /// Finds the "content" field by reflection on the runtime type. A type without that field
        /// logs a warning and yields null, and so does a field that holds null. The loop returns
        /// the first Cid whose type equals cidType, so if two Cids share a type, the later one is
        /// never found here.
        /// </summary>
        public Cid GetCidByType(Object Object, CidType cidType)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            var f = Object.GetType().GetField("content");
            if (f == null)
            {
                m_dumpEnv.addWarning(string.Format("Could not backup content. Object '{0}' has no content field", Object.GetType().ToString()));
                return null;
            }

            // The "as" cast means a field that holds something other than Content is treated like
            // an empty one and yields null.
            var cont = f.GetValue(Object) as Content;

            if (cont == null)
                return null;

            foreach (var cid in cont.cid)
            {
                if (cidType == cid.type.Value)
                    return cid;
            }

            return null;
        }

        /// <summary>
        /// Appends without looking for an existing Cid of the same type. Adding two Cids of one
        /// type keeps both, and GetCidByType then returns the earlier one. A type with no "content"
        /// field gets a warning instead of an exception, and the Cid is lost.
        /// </summary>
        public void AddCidToObjectContent(Object Object, Cid cidToAdd)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (cidToAdd == null)
                throw new ArgumentNullException("cidToAdd");

            var f = Object.GetType().GetField("content");
            if (f == null)
            {
                m_dumpEnv.addWarning(string.Format("Could not backup content. Object '{0}' has no content field", Object.GetType().ToString()));
                return;
            }

            var cont = f.GetValue(Object) as Content;

            // A null content field is given a new Content that is written back to the object
            // before the Cid is added, so later lookups see the same instance.
            if (cont == null)
            {
                cont = new Content();
                f.SetValue(Object, cont);
            }

            cont.cid.Add(cidToAdd);
        }

        /// <summary>
        /// The remote path takes no owner and builds no file name; only the directory and filters
        /// reach DumpEnv. The method returns nothing, so callers cannot tell whether a Cid was
        /// attached.
        /// </summary>
        public void AddDirectoryToContentRemote(Object Object, CidType cidType, string directoryToBackup, string[] include, string[] exclude)
        {
            if (Object == null) throw new ArgumentNullException("Object");
            Cid cid = AddDirectoryCidRemote(cidType, directoryToBackup, include, exclude);
            if (cid != null) AddCidToObjectContent(Object, cid);
        }

        public Cid AddDirectoryToContent(Object Object, CidType cidType, string directoryToBackup, Object Owner, string filePrefix)
        {
            return AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix, null, null);
        }

        public Cid AddDirectoryToContent(Object Object, CidType cidType, string directoryToBackup, Object Owner, string filePrefix, string[] include, string[] exclude)
        {
            return AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix, include, exclude, null, null);
        }

        /// <summary>
        /// Owner decides where the backup is stored and how it is named, while Object receives the
        /// Cid; they may be different objects. A null Owner fails inside AddDirectoryCid with
        /// ArgumentNullException.
        /// </summary>
        public Cid AddDirectoryToContent(Object Object, CidType cidType, string directoryToBackup, Object Owner, string filePrefix, string[] include, string[] exclude, string user, string password)
        {
            if (Object == null) throw new ArgumentNullException("Object");
            Cid cid = AddDirectoryCid(Owner, cidType, directoryToBackup, filePrefix, include, exclude, user, password);
            if (cid != null) AddCidToObjectContent(Object, cid);
            return cid;
        }

        public Cid AddDirectoryToContentIncrementally(
            Object Object, 
            CidType cidType, 
            string listingFilePath,
            string lastIndexPath, 
            string lastIncrementFile, 
            string directoryToBackup, 
            Object Owner, 
            string filePrefix, 
            string outIndexFilePath, 
            System.Collections.Generic.SortedSet<string> dependencies)
        {
            return AddDirectoryToContentIncrementally(Object, cidType, listingFilePath, lastIndexPath, lastIncrementFile, directoryToBackup, Owner, filePrefix, outIndexFilePath, dependencies,
                null, null);
        }

        /// <summary>
        /// The listing, last index, last increment and output index paths and the dependencies set
        /// go through to DumpEnv unchanged; this method only attaches the non-null result to Object
        /// and returns it.
        /// </summary>
        public Cid AddDirectoryToContentIncrementally(
            Object Object,
            CidType cidType,
            string listingFilePath,
            string lastIndexPath,
            string lastIncrementFile,
            string directoryToBackup,
            Object Owner,
            string filePrefix,
            string outIndexFilePath,
            System.Collections.Generic.SortedSet<string> dependencies,
            string user,
            string password)
        {
            if (Object == null) throw new ArgumentNullException("Object");
            Cid cid = AddDirectoryCidIncrementally(
                Owner,
                cidType,
                listingFilePath,
                lastIndexPath,
                lastIncrementFile, 
                directoryToBackup,
                filePrefix,
                outIndexFilePath, 
                dependencies,
                user,
                password);
            if (cid != null) AddCidToObjectContent(Object, cid);
            return cid;
        }
       
        public Cid AddDirectoryCidRemote(CidType cidType, string directoryToBackup, string[] include, string[] exclude)
        {
            if (directoryToBackup == null) throw new ArgumentNullException("directoryToBackup");

            return m_dumpEnv.AddToRepositoryRemote(cidType, directoryToBackup, include, exclude);
        }

        public Cid AddDirectoryCid(Object Object, CidType cidType, string directoryToBackup, string filePrefix)
        {
            return AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix, null, null);
        }

        public Cid AddDirectoryCid(Object Object, CidType cidType, string directoryToBackup, string filePrefix, string[] include, string[] exclude)
        {
            return AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix, include, exclude, null, null);
        }

        /// <summary>
        /// Owner path and content file name come from FileNameStructureCreator, with an empty
        /// extension. Include and exclude may stay null and are passed through as they are.
        /// </summary>
        public Cid AddDirectoryCid(Object Object, CidType cidType, string directoryToBackup, string filePrefix, string[] include, string[] exclude, string user, string password)
        {
            if (Object == null) throw new ArgumentNullException("Object");
            if (directoryToBackup == null) throw new ArgumentNullException("directoryToBackup");
            if (filePrefix == null) throw new ArgumentNullException("filePrefix");

            string path = m_fsCreator.GetObjectPath(Object);
            string filename = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);

            // Credentials become empty strings when null. For example, the four-argument overload
            // sends user "" and password "" to AddToRepository.
            return m_dumpEnv.AddToRepository(cidType, directoryToBackup, path, filename, include, exclude, 
                user != null ? user : "", 
                password != null ? password : "");
        }

        /// <summary>
        /// Only the owner, the listing path and the prefix are checked for null here; every other
        /// argument, including directoryToBackup and the dependencies set, is passed to
        /// AddToRepositoryIncrementally as it is.
        /// </summary>
        public Cid AddDirectoryCidIncrementally(
            Object Object, 
            CidType cidType, 
            string listingFilePath,
            string lastIndexPath,
            string lastIncrementFile, 
            string directoryToBackup, 
            string filePrefix, 
            string outIndexFilePath,
            System.Collections.Generic.SortedSet<string> dependencies,
            string user, 
            string password)
        {
            if (Object == null) throw new ArgumentNullException("Object");
            if (listingFilePath == null) throw new ArgumentNullException("directoryToBackup");
            if (filePrefix == null) throw new ArgumentNullException("filePrefix");

            string path = m_fsCreator.GetObjectPath(Object);
            string filename = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);

            return m_dumpEnv.AddToRepositoryIncrementally(
                cidType,
                listingFilePath,
                lastIndexPath,
                lastIncrementFile,
                directoryToBackup,
                path,
                filename,
                outIndexFilePath,
                dependencies,
                user != null ? user : "",
                password != null ? password : "");
        }

        private Cid AddFileCid(Object Object, CidType cidType, string fileToBackup, string filePrefix)
        {
            return AddFileCid(Object, cidType, fileToBackup, filePrefix, null, null);
        }

        /// <summary>
        /// Works like AddDirectoryCid, but the file path fills the source argument and
        /// include/exclude are always null.
        /// </summary>
        private Cid AddFileCid(Object Object, CidType cidType, string fileToBackup, string filePrefix, string user, string password)
        {
            if (Object == null) throw new ArgumentNullException("Object");
            if (fileToBackup == null) throw new ArgumentNullException("fileToBackup");
            if (filePrefix == null) throw new ArgumentNullException("filePrefix");

            string path = m_fsCreator.GetObjectPath(Object);
            string filename = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);

            return m_dumpEnv.AddToRepository(cidType, fileToBackup, path, filename, null, null, user != null ? user : "", password != null ? password : "");
        }

        /// <summary>
        /// Uses the overload without credentials, so the file goes to the repository with user ""
        /// and password "". The resulting Cid is not returned.
        /// </summary>
        public void AddFileToContent(Object Object, CidType cidType, string fileToBackup, Object Owner, string filePrefix)
        {
            if (Object == null) throw new ArgumentNullException("Object");

            Cid cid = AddFileCid(Owner, cidType, fileToBackup, filePrefix);
            if (cid != null) AddCidToObjectContent(Object, cid);
        }

        /// <summary>
        /// Writes each string as one line to a temporary file, backs that file up through
        /// AddFileToContent and then deletes it. For example, data {"a","b"} yields a two-line
        /// file. An empty array still produces an empty file that is backed up.
        /// </summary>
        public void AddStringDataToContent(Object Object, CidType cidType, string[] data, Object Owner, string filePrefix)
        {
            if (data == null) throw new ArgumentNullException("data");

            string tempFile = CommonEnv.GetTempFileName();
            try
            {
                // The writer is disposed before AddFileToContent runs, so all lines are flushed to
                // disk when the repository reads the file.
                using (var f = new StreamWriter(tempFile))
                {
                    foreach (var l in data)
                    {
                        f.WriteLine(l);
                    }
                }

                AddFileToContent(Object, cidType, tempFile, Owner, filePrefix);
            }
            finally
            {
                // Deletion runs in finally, even when the backup throws. A failed delete is passed
                // to ignoreException so that it cannot replace the backup's own exception or
                // result.
                try
                {
                    File.Delete(tempFile);
                }
                catch (Exception e)
                {
                    m_dumpEnv.ignoreException(e);
                }
            }
        }

        /// <summary>
        /// The stub Cid carries only a type and the transport "cid-remote-win", with no path or
        /// content files. It is attached to Object like any other Cid.
        /// </summary>
        public void AddRemoteStub(Object Object, CidType cidType)
        {
            m_dumpEnv.addDebug(string.Format("Add remote reference stub ({0})", cidType));

            var cid = new Cid();
            cid.type = new CidTypeEntity(cidType);
            cid.transport = "cid-remote-win";

            AddCidToObjectContent(Object, cid);
        }

        /// <summary>
        /// Unlike the other methods, this one builds the Cid itself after AddFileToRepository
        /// stores the file under the owner's path. The Cid gets the owner path and exactly one
        /// ContentFile that holds the generated file name and the source size. The Cid goes to
        /// Object and is also returned.
        /// </summary>
        public Cid PutFile(Object Object, CidType cidType, string path, string extension, object owner, string filePrefix)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (path == null)
                throw new ArgumentNullException("path");


            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            var objPath = m_fsCreator.GetObjectPath(owner);

            // Here the caller's extension is used, whereas the other paths pass an empty string.
            var filename = m_fsCreator.GetObjectContentFileName(owner, filePrefix, extension, false);

            m_dumpEnv.AddFileToRepository(path, objPath, filename);

            var cid = new Cid();

            cid.type = new CidTypeEntity(cidType);
            cid.path = objPath;

            var cf = new ContentFile();
            cf.Value = filename;
            // The size is read from the source file at path after the copy, so that file must
            // still exist. For example, a 4096-byte source records size 4096.
            cf.size = new CLong((new FileInfo(path)).Length);

            cid.ContentFile.Add(cf);

            AddCidToObjectContent(Object, cid);

            return cid;
        }

    }
}
