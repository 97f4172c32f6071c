/*
 * Splits a MigrationDump tree into one XML piece per object: resellers, clients and domains are
 * written before their parent, so each parent's DumpInfo can list the related-dump names gathered
 * from its descendants. The abstract base walks the tree, sums the sizes each piece reports and
 * merges relation sets. Subclasses implement serializeMigrationDump to write one piece and record
 * it in m_dumpXmlFiles. The migration serializer writes pieces to temp files, moves them into one
 * temp directory, runs a decrypt step, then uploads and deletes them. The backup serializer
 * uploads each piece as it goes, registers discovery and index data, then may run an encrypt step
 * over all pieces.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using psabackupcommon;
using psadumpagent.Properties;
using psadumpschema;
using psarepository;

namespace psadumpagent
{
    /// <summary>
    /// Tree walk shared by both serializers; a subclass must set m_dump before any serialize call,
    /// because getMigrationDump and createMigrationDump read it.
    /// </summary>
    public abstract class DumpSerializer
    {
        /// <summary>
        /// Whole dump being split; it is written as the main piece itself and is the template for
        /// every child piece.
        /// </summary>
        protected MigrationDump m_dump;
        /// <summary>
        /// Pieces produced by one Serialize call: the key is a file path and the value is the
        /// (relative repository path, file name) pair used to upload or list the file; Serialize
        /// clears it first.
        /// </summary>
        protected Dictionary<string, KeyValuePair<string, string>?> m_dumpXmlFiles = new Dictionary<string, KeyValuePair<string, string>?>();
        /// <summary>
        /// Writes one piece for dumpObj and returns a size that callers add into the childXmlSize
        /// of the parent's piece; isMain marks the top-level piece.
        /// </summary>
        protected abstract long serializeMigrationDump(MigrationDump dump, object dumpObj, string childGuid, long childXmlSize, bool isMain);

        protected MigrationDump createMigrationDump()
        {
            var dump = new MigrationDump(m_dump);
            // Gives the child piece its own DumpInfo object, so addRelationsToDumpInfo on it does
            // not change the relations held by m_dump.DumpInfo.
            dump.DumpInfo = (DumpInfo)m_dump.DumpInfo.Clone();
            return dump;
        }

        protected MigrationDump getMigrationDump(bool getMain)
        {
            // The main piece reuses m_dump itself, so the reseller, client or domain array set on
            // it afterward replaces that array on the caller's dump; other pieces get a fresh
            // copy.
            return getMain ? m_dump : createMigrationDump();
        }

        /// <summary>
        /// An item becomes main only when canMain is set and the array holds exactly one item; e.g.
        /// two resellers with canMain true are both written as non-main pieces. A null or empty
        /// array adds 0.
        /// </summary>
        protected long serializeResellers(Reseller[] resellers, bool canMain, SortedSet<string> relatedDumps = null)
        {
            long size = 0;
            if (resellers != null && resellers.Length > 0)
            {
                foreach (Reseller reseller in resellers)
                {
                    size += serializeReseller(reseller, canMain && resellers.Length == 1);
                }
            }
            // When the caller passes a set, each reseller's relations are merged into that same
            // set in place by UnionWith, which is how the caller sees them; the reassignment
            // itself does not reach the caller.
            if (relatedDumps != null)
            {
                relatedDumps = getResellersRelatedDumps(resellers, relatedDumps);
            }
            return size;
        }

        /// <summary>
        /// Children are written first and their sizes summed; that sum goes in as childXmlSize of
        /// the reseller's own piece, and the result is children plus the reseller piece. Clients
        /// and domains here are never main.
        /// </summary>
        protected long serializeReseller(Reseller reseller, bool isMain)
        {
            long size = 0;
            if (reseller != null)
            {
                MigrationDump dump = getMigrationDump(isMain);
                // Narrows the piece's top-level reseller array to this one object.
                dump.reseller = new[] { reseller };
                if (reseller.clients != null)
                {
                    size += serializeClients(reseller.clients.client, false);
                    // Merges the clients' relations into the reseller's own set; this works
                    // because the clients were serialized first and their sets already include
                    // their domains' relations.
                    reseller.relatedDumps = getClientsRelatedDumps(reseller.clients.client, reseller.relatedDumps);
                }
                if (reseller.domains != null)
                {
                    size += serializeDomains(reseller.domains.domain, false);
                    reseller.relatedDumps = getDomainsRelatedDumps(reseller.domains.domain, reseller.relatedDumps);
                }
                // Must follow both merges above, otherwise this DumpInfo would miss relations from
                // descendants.
                addRelationsToDumpInfo(dump.DumpInfo, reseller.relatedDumps);
                size += serializeMigrationDump(dump, reseller, reseller.guid, size, isMain);
            }
            return size;
        }

        protected long serializeClients(Client[] clients, bool canMain, SortedSet<string> relatedDumps = null)
        {
            long size = 0;
            if (clients != null && clients.Length > 0)
            {
                foreach (Client client in clients)
                {
                    size += serializeClient(client, canMain && clients.Length == 1);
                }
            }
            if (relatedDumps != null)
            {
                relatedDumps = getClientsRelatedDumps(clients, relatedDumps);
            }
            return size;
        }

        /// <summary>
        /// Same scheme as serializeReseller one level down: domains first, their relations merged
        /// into client.relatedDumps, then the client piece with the domains' total size as
        /// childXmlSize.
        /// </summary>
        protected long serializeClient(Client client, bool isMain)
        {
            long size = 0;
            if (client != null)
            {
                MigrationDump dump = getMigrationDump(isMain);
                dump.client = new[] { client };
                if (client.domains != null)
                {
                    size += serializeDomains(client.domains.domain, false);
                    client.relatedDumps = getDomainsRelatedDumps(client.domains.domain, client.relatedDumps);
                }
                addRelationsToDumpInfo(dump.DumpInfo, client.relatedDumps);
                size += serializeMigrationDump(dump, client, client.guid, size, isMain);
            }
            return size;
        }

        /// <summary>
        /// Same selection rule as serializeResellers: only a single domain with canMain set becomes
        /// main.
        /// </summary>
        protected long serializeDomains(Domain[] domains, bool canMain, SortedSet<string> relatedDumps = null)
        {
            long size = 0;
            if (domains != null && domains.Length > 0)
            {
                foreach (Domain domain in domains)
                {
                    size += serializeDomain(domain, canMain && domains.Length == 1);
                }
            }
            if (relatedDumps != null)
            {
                relatedDumps = getDomainsRelatedDumps(domains, relatedDumps);
            }
            return size;
        }

        /// <summary>
        /// Domains are leaves: only the domain's own relations go into its DumpInfo, and
        /// childXmlSize is always 0 here.
        /// </summary>
        protected long serializeDomain(Domain domain, bool isMain)
        {
            long size = 0;
            if (domain != null)
            {
                MigrationDump dump = getMigrationDump(isMain);
                dump.domain = new[] { domain };
                addRelationsToDumpInfo(dump.DumpInfo, domain.relatedDumps);
                size += serializeMigrationDump(dump, domain, domain.guid, size, isMain);
            }
            return size;
        }

        /// <summary>
        /// Produces one RelatedDump per name, in the set's sorted order.
        /// </summary>
        private RelatedDump[] getRelatedDumps(SortedSet<string> relatedDumps)
        {
            var list = new List<RelatedDump>();
            foreach (var dump in relatedDumps)
            {
                list.Add(new RelatedDump(dump));
            }
            return list.ToArray();
        }

        /// <summary>
        /// On a null or empty set DumpInfo is left as it is, so relations copied along with
        /// m_dump.DumpInfo remain on the piece.
        /// </summary>
        protected void addRelationsToDumpInfo(DumpInfo dumpInfo, SortedSet<string> relatedDumps)
        {
            if (relatedDumps != null && relatedDumps.Count > 0)
            {
                dumpInfo.RelatedDumps = new RelatedDumps();
                dumpInfo.RelatedDumps.RelatedDump = getRelatedDumps(relatedDumps);
            }
        }

        /// <summary>
        /// Returns a new set only when the parent is null and the child has entries; otherwise
        /// returns the parent, changed in place. E.g. parent null, child {a,b} gives a new {a,b};
        /// parent {a}, child {b} gives the same set, now {a,b}; an empty child leaves the parent as
        /// is, possibly null.
        /// </summary>
        private SortedSet<string> addChildDumpRelationsToParent(SortedSet<string> parentRelatedDumps, SortedSet<string> childRelatedDumps)
        {
            if (childRelatedDumps != null && childRelatedDumps.Count > 0)
            {
                if (parentRelatedDumps == null)
                    parentRelatedDumps = new SortedSet<string>();

                parentRelatedDumps.UnionWith(childRelatedDumps);
            }
            return parentRelatedDumps;
        }

        /// <summary>
        /// Folds each domain's relations into relatedDumps; a null array returns relatedDumps
        /// unchanged.
        /// </summary>
        private SortedSet<string> getDomainsRelatedDumps(Domain[] domains, SortedSet<string> relatedDumps)
        {
            if (domains != null)
            {
                foreach (Domain child in domains)
                {
                    relatedDumps = addChildDumpRelationsToParent(relatedDumps, child.relatedDumps);
                }
            }
            return relatedDumps;
        }

        private SortedSet<string> getClientsRelatedDumps(Client[] clients, SortedSet<string> relatedDumps)
        {
            if (clients != null)
            {
                foreach (Client child in clients)
                {
                    relatedDumps = addChildDumpRelationsToParent(relatedDumps, child.relatedDumps);
                }
            }
            return relatedDumps;
        }

        private SortedSet<string> getResellersRelatedDumps(Reseller[] resellers, SortedSet<string> relatedDumps)
        {
            if (resellers != null)
            {
                foreach (Reseller child in resellers)
                {
                    relatedDumps = addChildDumpRelationsToParent(relatedDumps, child.relatedDumps);
                }
            }
            return relatedDumps;
        }
    }

    public class MigrationDumpSerializer : DumpSerializer, IDumpSerializer
    {
        /// <summary>
        /// Computed once when the type is initialized, so every instance in the process uses the
        /// same name: info_ followed by a ten-digit yyMMddHHmm stamp.
        /// </summary>
        private static readonly string m_dumpName = string.Format("info_{0}.xml", DateTime.Now.ToString("yyMMddHHmm"));
        private FileNameStructureCreator m_fsCreator;
        private DumpParams m_dumpParams;
        private DumpEnv m_dumpEnv;

        public MigrationDumpSerializer(DumpEnv env, MigrationDump dump, DumpParams dumpParams, FileNameStructureCreator fsCreator)
        {
            m_dump = dump;
            // Marks the dump as a migration dump before any piece is serialized.
            m_dump.IsMigrationDump = true;
            m_dumpParams = dumpParams;
            m_fsCreator = fsCreator;
            m_dumpEnv = env;
        }

        public static string DumpName { get { return m_dumpName; } }

        public string MainDumpFileName
        {
            get { return Path.Combine(m_dumpParams.m_sessionPath, MigrationDumpSerializer.DumpName); }
        }

        /// <summary>
        /// Migration mode produces no export file.
        /// </summary>
        public string ExportFileName { get { return null; } }

        /// <summary>
        /// Entry point: writes the pieces, moves all recorded files into a fresh temp directory,
        /// runs the decrypt step, uploads and deletes each file, then removes the directory.
        /// </summary>
        public void Serialize()
        {
            m_dumpEnv.addDebug("Serialize dump in migration mode for version " + m_dump.DumpVersion);
            m_dumpXmlFiles.Clear();

            // Example: version "11.0.9" is below 11.1 and takes the single-file path; "11.1"
            // equals Version(11, 1) and takes the split path. A malformed version string throws
            // here.
            if (new Version(m_dump.DumpVersion) < new Version(11, 1))
            {
                // Save Dump to file (old version of the product)
                using (var stream = new FileStream(MainDumpFileName, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    this.m_dump.SerializeToStream(stream);
                }
                // The single file is recorded with an empty relative path and the info_ file name.
                m_dumpXmlFiles.Add(MainDumpFileName, new KeyValuePair<string, string>(string.Empty, Path.GetFileName(MainDumpFileName)));
            }
            else
            {
                long size = 0;
                // With an admin, every child group is written as non-main and the admin becomes
                // the main piece written from m_dump; relation sets are not collected for the main
                // DumpInfo here.
                if (m_dump.admin != null)
                {
                    if (m_dump.admin.resellers != null)
                        size += serializeResellers(m_dump.admin.resellers.reseller, false);
                    if (m_dump.admin.clients != null)
                        size += serializeClients(m_dump.admin.clients.client, false);
                    if (m_dump.admin.domains != null)
                        size += serializeDomains(m_dump.admin.domains.domain, false);
                    serializeMigrationDump(m_dump, m_dump.admin, m_dump.admin.guid, size, true);
                }
                else
                {
                    // Without an admin, every top-level object is non-main even if it is the only
                    // one, and the main piece is written for this serializer object with no guid.
                    size += serializeResellers(m_dump.reseller, false);
                    size += serializeClients(m_dump.client, false);
                    size += serializeDomains(m_dump.domain, false);
                    serializeMigrationDump(m_dump, this, null, size, true);
                }
            }
            // Moving the files into one directory lets the decrypt map name them by file name
            // alone under a single source directory.
            var tmpDir = CommonEnv.GetTempDirName();
            {
                Dictionary<string, KeyValuePair<string, string>?> removedFiles = new Dictionary<string, KeyValuePair<string, string>?>();
                foreach (string file in m_dumpXmlFiles.Keys)
                {
                    string xmlFileName = Path.GetFileName(file);
                    var newFile = Path.Combine(tmpDir, xmlFileName);
                    try
                    {
                        File.Move(file, newFile);
                    }
                    catch (Exception ex)
                    {
                        m_dumpEnv.ignoreException(ex);
                    }
                    // The entry is re-keyed to the new path whether or not the move succeeded.
                    removedFiles[newFile] = m_dumpXmlFiles[file];
                }
                // From here on, keys are paths inside tmpDir.
                m_dumpXmlFiles = removedFiles;

                try
                {
                    // A decrypt failure is reported, and the upload still runs.
                    decryptBackup(tmpDir);
                }
                catch (Exception ex)
                {
                    m_dumpEnv.onError(ex);
                }

                uploadXmlFilesToRepository();

                // Files were already deleted one by one during upload; this removes the directory,
                // and any failure is swallowed.
                if (!string.IsNullOrEmpty(tmpDir) && Directory.Exists(tmpDir))
                {
                    try
                    {
                        Directory.Delete(tmpDir, true);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Uploads each file under its (relative path, name) pair, then deletes the local copy; an
        /// error on one file is reported and the loop continues with the next.
        /// </summary>
        private void uploadXmlFilesToRepository()
        {
            foreach (string file in m_dumpXmlFiles.Keys)
            {
                try
                {
                    if (m_dumpXmlFiles[file].HasValue)
                    {
                        m_dumpEnv.AddFileToRepository(file, m_dumpXmlFiles[file].Value.Key, m_dumpXmlFiles[file].Value.Value);
                    }
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception) { }
                }
                catch (Exception ex)
                {
                    m_dumpEnv.onError(ex);
                }
            }
        }

        private void decryptBackup(string backupFilesBaseDir)
        {
            if (Config.getPSAVersion().Major < 11)
                return;
            var mapFile = new XmlDocument();
            XmlNode root = mapFile.AppendChild(mapFile.CreateElement("dump-files"));
            root.Attributes.Append(mapFile.CreateAttribute("source-directory")).Value = backupFilesBaseDir;

            foreach (string filePath in m_dumpXmlFiles.Keys)
            {
                var xmlName = Path.GetFileName(filePath);
                root.AppendChild(mapFile.CreateElement("file")).InnerText = xmlName;
            }
            var tmpFile = CommonEnv.GetTempFileName();
            mapFile.Save(tmpFile);
            {
                var param = new System.Collections.Generic.Dictionary<string, string>();
                param.Add("--decrypt-by-zalnotor", null);
                param.Add("-backup-files-map", tmpFile);
                try
                {
                    m_dumpEnv.execApiCli("backup_encrypt", param);
                }
                finally
                {
                    try
                    {
                        File.Delete(tmpFile);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// The main piece is serialized with an empty relative path and recorded under
        /// MainDumpFileName's file name. Other pieces use the object's path from m_fsCreator and
        /// the shared info_ name, so only their paths tell them apart. It always returns 0, so
        /// childXmlSize sums stay 0 in migration mode.
        /// </summary>
        protected override long serializeMigrationDump(MigrationDump dump, object dumpObj, string childGuid, long childXmlSize, bool isMain)
        {
            var tmpFilePath = CommonEnv.GetTempFileName();
            using (var stream = new FileStream(tmpFilePath, FileMode.OpenOrCreate, FileAccess.Write))
            {
                var relativePath = isMain ? string.Empty : this.m_fsCreator.GetObjectPath(dumpObj);
                Int64 fileIndexSize = 0;
                dump.SerializeToStream(stream, out fileIndexSize, relativePath);
            }
            if (isMain)
                m_dumpXmlFiles.Add(tmpFilePath, new KeyValuePair<string, string>(string.Empty, Path.GetFileName(MainDumpFileName)));
            else
                m_dumpXmlFiles.Add(tmpFilePath, new KeyValuePair<string, string>(m_fsCreator.GetObjectPath(dumpObj), m_dumpName));
            return 0;
        }
    }

    /// <summary>
    /// Backup-mode serializer: each piece goes straight to the repository, and the owner guid and
    /// type are passed to every discovery record.
    /// </summary>
    public class BackupDumpSerializer : DumpSerializer, IDumpSerializer
    {
        private DumpEnv m_dumpEnv;
        private FileNameStructureCreator m_fsCreator;
        /// <summary>
        /// The main and export names stay null until a main piece is written; Serialize uses the
        /// null main name to decide whether to write a stand-alone admin piece.
        /// </summary>
        private string m_mainDumpFileName, m_exportFileName, m_ownerGuid, m_ownerType;

        public BackupDumpSerializer(DumpEnv env, MigrationDump dump, FileNameStructureCreator fsCreator, string ownerGuid, string ownerType)
        {
            m_dumpEnv = env;
            m_fsCreator = fsCreator;
            m_dump = dump;
            m_ownerGuid = ownerGuid;
            m_ownerType = ownerType;
        }

        public string OwnerGuid { get { return m_ownerGuid; } }
        public string OwnerType { get { return m_ownerType; } }
        public DumpEnv DumpEnv { get { return m_dumpEnv; } }
        public FileNameStructureCreator FsCreator { get { return m_fsCreator; } }
        public MigrationDump Dump { get { return m_dump; } }
        public string MainDumpFileName { get { return m_mainDumpFileName; } }
        public string ExportFileName { get { return m_exportFileName; } }

        /// <summary>
        /// Carries a dump, a target stream and a path through one object argument for
        /// serializeDumpToStreamProc; Size receives the out result.
        /// </summary>
        private class SerializeData
        {
            public readonly MigrationDump dump;
            public Int64 Size = 0;//result size
            public readonly Stream stream;
            public readonly string cidPath;
            public SerializeData(MigrationDump dump_, Stream stream_, string cidPath_)
            {
                dump = dump_;
                stream = stream_;
                cidPath = cidPath_;
            }
        }

        /// <summary>
        /// Unlike migration mode, relations from all top-level groups are merged into one set that
        /// fills the main DumpInfo.
        /// </summary>
        public void Serialize()
        {
            this.m_dumpXmlFiles.Clear();
            SortedSet<string> relatedDumps = new SortedSet<string>();
            long size = 0;
            if (Dump.admin != null) 
            {
                if (Dump.admin.resellers != null)
                    size += serializeResellers(Dump.admin.resellers.reseller, false, relatedDumps);
                if (Dump.admin.clients != null)
                    size += serializeClients(Dump.admin.clients.client, false, relatedDumps);
                if (Dump.admin.domains != null)
                    size += serializeDomains(Dump.admin.domains.domain, false, relatedDumps);
                addRelationsToDumpInfo(Dump.DumpInfo, relatedDumps);
                serializeMigrationDump(Dump, Dump.admin, Dump.admin.guid, size, true);
            }
            else
            {
                // Here a reseller, client or domain that is the sole top-level object may become the
                // main object.
                bool canMain = (Dump.reseller == null ? 0 : Dump.reseller.Length)
                    + (Dump.client == null ? 0 : Dump.client.Length)
                    + (Dump.domain == null ? 0 : Dump.domain.Length) == 1;
                // Example: one client and no resellers or domains gives a count of 1, so that
                // client becomes main and sets MainDumpFileName; one reseller plus one domain
                // gives 2, and neither is main.
                size += serializeResellers(Dump.reseller, canMain, relatedDumps);
                size += serializeClients(Dump.client, canMain, relatedDumps);
                size += serializeDomains(Dump.domain, canMain, relatedDumps);
                // If no main piece was recorded (no top-level object, several of them, or a failed
                // main write), an admin object is registered with an empty path and written as
                // main with OwnerGuid as its guid.
                if (MainDumpFileName == null)
                {
                    // in case of backup and empty dump we have to create admin Object
                    Admin ad = new Admin(DumpEnv.PsaStructure.GetAdminId(), DumpEnv.PsaStructure.GetAdminGuid());
                    FsCreator.RegistryAdminObjectPath(ad, string.Empty);
                    addRelationsToDumpInfo(Dump.DumpInfo, relatedDumps);
                    serializeMigrationDump(Dump, ad, OwnerGuid, size, true);
                }
            }
            try
            {
                // Encryption runs only when Repository.GetHostFromUrl yields null or empty for the
                // repository URL; that URL is also the map's source directory. Errors are
                // reported, not thrown.
                if (string.IsNullOrEmpty(Repository.GetHostFromUrl(DumpEnv.Repository.Repository.getRepositoryUrl())))
                {
                    encryptBackup(DumpEnv.Repository.Repository.getRepositoryUrl());
                }
            }
            catch (Exception e)
            {
                m_dumpEnv.onError(e);
            }
        }
        /// <summary>
        /// Serializes from a SerializeData argument, stores the out size in it and then closes its
        /// stream.
        /// </summary>
        private void serializeDumpToStreamProc(Object obj)
        {
            SerializeData data = (SerializeData)obj;
            data.dump.SerializeToStream(data.stream, out data.Size, data.cidPath);
            data.stream.Close();
        }

        /// <summary>
        /// Serializes the piece into memory and drops any bytes before the first '&lt;'. The rest
        /// goes to a temp file, which is uploaded as path/file.xml, and then discovery and index
        /// data are registered. It returns index size plus written XML length, so parents'
        /// childXmlSize totals include their children's pieces. On any failure it reports the error
        /// and returns 0.
        /// </summary>
        protected override long serializeMigrationDump(MigrationDump dump, object dumpObj, string childGuid, long childXmlSize, bool isMain)
        {
            try
            {
                string file = FsCreator.GetObjectContentFileName(dumpObj, DumpScheme.GetDiscoveryName("info"), string.Empty, false);
                string path = FsCreator.GetObjectPath(dumpObj);
                string ownerId = FsCreator.GetObjectId(dumpObj);
                // An object with an empty id is recorded with the owner id "admin".
                if (String.IsNullOrEmpty(ownerId))
                    ownerId = "admin";
                using (var stream = new MemoryStream())
                {
                    Int64 fileIndexSize = 0;
                    dump.SerializeToStream(stream, out fileIndexSize, path);

                    // GetBuffer returns the underlying buffer, which may be longer than the data,
                    // so only stream.Length bytes are used below.
                    byte[] bytes = stream.GetBuffer();
                    int offset = 0;
                    // Looks for '<' only in the first four bytes to skip a short prefix such as a
                    // byte order mark. E.g. if '<' is the fourth byte, offset is 3 and three fewer
                    // bytes are written; if none of the first four bytes is '<', offset stays 0
                    // and nothing is skipped.
                    for (int i = 0; i < 4 && i < bytes.Length; ++i)
                    {
                        if (bytes[i] == Convert.ToByte('<'))
                        {
                            offset = i;
                            break;
                        }
                    }
                    // Example: index size 200, a 1000-byte stream and offset 3 give 200 + 997 =
                    // 1197.
                    fileIndexSize += stream.Length - offset;
                    string tmpFile = CommonEnv.GetTempFileName();
                    try
                    {
                        using (var fileStream = new FileStream(tmpFile, FileMode.Create))
                        {
                            fileStream.Write(bytes, offset, Convert.ToInt32(stream.Length) - offset);
                        }
                        DumpEnv.AddFileToRepository(tmpFile, path, file + ".xml");
                        // The key is the repository URL joined with the path and the name; the
                        // value keeps the relative pair that encryptBackup lists.
                        m_dumpXmlFiles.Add(Path.Combine(DumpEnv.Repository.Repository.getRepositoryUrl(), path, file + ".xml"),
                            new KeyValuePair<string, string>(path, file + ".xml"));
                        // The main and export names are set only for the main piece; a non-null
                        // main name tells Serialize that a main piece exists.
                        if (isMain)
                        {
                            m_mainDumpFileName = FsCreator.GetObjectContentFileName(dumpObj, DumpScheme.GetDiscoveryName("info"), ".xml", true);
                            m_exportFileName = FsCreator.GetExportFileName(dumpObj, DumpScheme.GetDiscoveryName("info"));
                        }
                    }
                    finally
                    {
                        // Errors from deleting the temp file are passed to ignoreException and do
                        // not affect the upload result.
                        try
                        {
                            if (FileUtils.IsFileExists(tmpFile))
                            {
                                FileUtils.DeleteFile(tmpFile);
                            }
                        }
                        catch (Exception ignoreEx)
                        {
                            DumpEnv.ignoreException(ignoreEx);
                        }
                    }
                    // The size given is this piece plus all of its descendants' pieces.
                    DumpEnv.AddDiscoveryToRepository(path, file, fileIndexSize + childXmlSize, ownerId, childGuid, OwnerGuid, OwnerType, isMain);
                    DumpEnv.CreateDumpIndex(path, file, FsCreator.GetObjectIndexData(dumpObj));
                    return fileIndexSize;
                }
            }
            catch (Exception ex)
            {
                m_dumpEnv.onError(
                    string.Format(Resources.CannotWriteChildXmlInfo, dumpObj.GetType().Name), ex);
            }
            return 0;
        }

        /// <summary>
        /// Lists each recorded piece as its relative path joined with its file name under
        /// source-directory. The ZALNOTOR_BACKUP_CRYPT_KEY variable is cleared in this process for
        /// the CLI call and restored in finally, even if the call throws; the map file is then
        /// deleted.
        /// </summary>
        private void encryptBackup(string backupFilesBaseDir)
        {
            var mapFile = new XmlDocument();
            XmlNode root = mapFile.AppendChild(mapFile.CreateElement("dump-files"));
            root.Attributes.Append(mapFile.CreateAttribute("source-directory")).Value = backupFilesBaseDir;

            foreach (string filePath in m_dumpXmlFiles.Keys)
            {
                if (m_dumpXmlFiles[filePath].HasValue)
                {
                    var xmlName = Path.Combine(m_dumpXmlFiles[filePath].Value.Key, m_dumpXmlFiles[filePath].Value.Value);
                    root.AppendChild(mapFile.CreateElement("file")).InnerText = xmlName;
                }
            }
            var tmpFile = CommonEnv.GetTempFileName();
            mapFile.Save(tmpFile);
            {
                var path = Environment.GetEnvironmentVariable("ZALNOTOR_BACKUP_CRYPT_KEY");
                if (path != null)
                {
                    Environment.SetEnvironmentVariable("ZALNOTOR_BACKUP_CRYPT_KEY", null);
                }
                var param = new System.Collections.Generic.Dictionary<string, string>();
                param.Add("--encrypt-by-zalnotor", null);
                param.Add("-backup-files-map", tmpFile);
                try
                {
                    m_dumpEnv.execApiCli("backup_encrypt", param);
                }
                finally
                {
                    if (path != null)
                    {
                        Environment.SetEnvironmentVariable("ZALNOTOR_BACKUP_CRYPT_KEY", path);
                    }
                    try
                    {
                        File.Delete(tmpFile);
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}
