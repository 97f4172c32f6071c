/*
 * Wraps a psarepository.Repository so that dump and restore code can pack source paths into zip
 * archives, unpack them, upload plain files, register discovered objects and forward log messages.
 * Each pack result becomes a Cid record, whose ContentFile list names every volume produced along
 * with its size. The compression and split settings live on the helper and are passed to each pack
 * call, so they should be set before packing. Both Connect overloads decrypt the password before
 * handing it on, while the transaction calls pass straight through. RestoreParams holds the
 * connection settings for a restore, including native repository and logger handles that start at
 * IntPtr.Zero.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using psadumpschema;
using psadumpschema.Types;

namespace psadumpagent
{
	public class RepositoryHelper
    {
		psarepository.Repository m_repository;
		/// <summary>
		/// When true, CompressLevel gives 0 instead of 5 for every later pack call.
		/// </summary>
		bool m_doNotCompress=false;
		CommonEnv m_env;
		/// <summary>
		/// Passed unchanged as the split size to AddToRepository, AddToRepositoryIncrementally and
		/// Pack; it starts at -1.
		/// </summary>
		long m_splitSize=-1;

		public RepositoryHelper(CommonEnv dumpEnv)
        {
			m_env = dumpEnv;
			// The repository's verbose flag is on only when the verbose level is above 0.
			m_repository = new psarepository.Repository(m_env.CommonParameters.m_verboseLevel > 0);
		}

		public RepositoryHelper(CommonEnv dumpEnv,IntPtr loggerPointer)
        {
			m_env = dumpEnv;
			m_repository = new psarepository.Repository(loggerPointer, m_env.CommonParameters.m_verboseLevel > 0);
		}

		public CommonEnv Env
        {
			get { return m_env; }
        }

		public bool DoNotCompress
		{
			get { return m_doNotCompress; }
			set { m_doNotCompress = value; }
		}
		public long SplitSize
		{
			get { return m_splitSize; }
			set { m_splitSize = value; }
		}

		/// <summary>
		/// Packing uses level 0 when compression is turned off and level 5 otherwise; no other
		/// level is ever produced.
		/// </summary>
		protected int CompressLevel
        {
			get { return m_doNotCompress ? 0 : 5; }
        }

		internal void ConnectToExist(IntPtr repositoryPointer)
        {
			m_repository.ConnectToExists(repositoryPointer);
        }

        public void Connect(string url, string login, string pwd)
        {
			// The password arrives encrypted and is decrypted just before use; this overload calls
			// ConnectToStd, and the other overload also passes the passive-mode flag.
			m_repository.ConnectToStd(url, login, PsaFactory.Psafactory.psa.DecryptPassword(pwd));
        }
        public void Connect(string url, string login, string pwd, bool passiveMode)
        {
			m_repository.Connect(url, login, PsaFactory.Psafactory.psa.DecryptPassword(pwd), passiveMode);
        }
        public void BeginTransaction()
        {
            m_repository.BeginTransaction();
        }
        public void CommitTransaction()
        {
            m_repository.CommitTransaction();
        }
        public void RollbackTransaction()
        {
            m_repository.RollbackTransaction();
        }
        public bool InTransaction()
        {
            return m_repository.IsTransactionStarted();
        }


        /// <summary>
        /// Builds a Cid without packing anything: it records the source path and a remote transport
        /// marker, and it copies the include and exclude arrays only when they are non-empty, so an
        /// empty array leaves the list unset.
        /// </summary>
        public Cid AddToRepositoryRemote(CidType cidType, string srcPath, string[] include, string[] exclude)
        {
			Env.addDebug(String.Format("Add remote reference to '{0}'({1})", srcPath, cidType));
			Cid result = new Cid();
			result.type = new CidTypeEntity(cidType);
			result.path = srcPath;
			result.transport = "cid-remote-win";
            if (include != null && include.GetLength(0) > 0) result.IncludeItem = new List<string>(include);
            if (exclude != null && exclude.GetLength(0) > 0) result.ExcludeItem = new List<string>(exclude);
			return result;

        }

        public Cid AddToRepository(CidType cidType, string srcPath, string dstPath, string dstName, string[] include, string[] exclude, string user, string password)
        {
            List<string> volumes=new List<string>();
            List<long> volumesSizes=new List<long>();
			Env.addDebug(String.Format("Add '{0}'({1}) to repository path '{2}', name '{3}'", srcPath, cidType, dstPath, dstName));
            // For example, dstPath "dumps/db" and dstName "full" give "dumps/db/full.zip"; the
            // parts are joined with '/' rather than Path.Combine.
            string dstFullPath = dstPath + "/" + dstName + ".zip";
            // Pack fills volumes and volumesSizes in parallel and returns the unpacked size, which
            // is stored as UnpackSize.
            long size = m_repository.Pack(srcPath, dstFullPath, include, exclude, CompressLevel, SplitSize, volumes, volumesSizes, user, password);
            Cid result = new Cid();
            result.UnpackSize = new psadumpschema.Types.CLong(size);
			result.type = new CidTypeEntity(cidType);
			result.path = dstPath;
            for (int i=0; i<volumes.Count; i++)
            {
                ContentFile cf = new ContentFile();
				cf.Value = volumes[i];
                // If volumesSizes has fewer entries than volumes, indexing throws; the volume is
                // still recorded, with size 0 and a warning.
                try
                {
                    cf.size = new psadumpschema.Types.CLong(volumesSizes[i]);
                }
                catch(Exception ex)
                {
					Env.addWarning(String.Format("Cannot get volume '{0}' size",cf.Value),ex.Message);
                    cf.size = new psadumpschema.Types.CLong(0);
                }
                result.ContentFile.Add(cf);

            }
            return result;
        }

        /// <summary>
        /// Works like AddToRepository, except that PackIncrementally also takes the listing file,
        /// the previous index and the last increment file, writes a new index to outIndexFilePath,
        /// and receives the dependencies set.
        /// </summary>
        public Cid AddToRepositoryIncrementally(CidType cidType, string listingFilePath, string lastIndexPath, string lastIncrementFile, string srcPath, string dstPath, string dstName,string outIndexFilePath, SortedSet<string> dependencies, string user, string password)
        {
            List<string> volumes = new List<string>();
            List<long> volumesSizes = new List<long>();
			Env.addDebug(String.Format("Add '{0}'({1}) to repository path '{2}', name '{3}'", srcPath, cidType, dstPath, dstName));
			string dstFullPath = dstPath + "/" + dstName + ".zip";
            long size = m_repository.PackIncrementally(listingFilePath, lastIndexPath, lastIncrementFile, outIndexFilePath, srcPath, dstFullPath, dependencies, CompressLevel, SplitSize, volumes, volumesSizes, user, password);
            Cid result = new Cid();
            result.UnpackSize = new psadumpschema.Types.CLong(size);
			result.type = new CidTypeEntity(cidType);
			result.path = dstPath;
            for (int i = 0; i < volumes.Count; i++)
            {
                ContentFile cf = new ContentFile();
                cf.Value = volumes[i];
                try
                {
                    cf.size = new psadumpschema.Types.CLong(volumesSizes[i]);
                }
                catch (Exception ex)
                {
					Env.addWarning(String.Format("Cannot get volume '{0}' size", cf.Value), ex.Message);
                    cf.size = new psadumpschema.Types.CLong(0);
                }
                result.ContentFile.Add(cf);

            }
            return result;
        }

		public void AddFileToRepository(string fileName, string dstPath, string dstName)
        {
			Env.addDebug(String.Format("Add file '{2}' to repository path '{0}', name '{1}'", dstPath, dstName,fileName));
			// Unlike the zip paths above, this target is joined with Path.Combine, and the file is
			// stored without any compression setting.
			m_repository.Put(fileName,Path.Combine(dstPath,dstName));
        }

		public void AddDiscovered(string dstPath,string dstName,long size,string objectId,string objectGuid,string ownerGuid,string ownerType, bool isMain)
		{
			Env.addDebug(String.Format("Add discovered path '{0}', name '{1}', size '{2}', owner '{3}', type '{4}, object '{5}_{6}', dump fullness '{7}'", dstPath, dstName, size, ownerGuid, ownerType,objectGuid,objectId,isMain));
			m_repository.CreateDiscovered(dstPath, dstName, size, objectId, objectGuid, ownerGuid, ownerType,isMain);
		}

		public void AddContentIndexFileToRepository(string indexName, string indexFile,string infoDir, string infoFile)
		{
			m_repository.AddContentIndexFileToRepository(indexName, indexFile, infoDir, infoFile);
		}

		public psarepository.Repository Repository
        {
            get
            {
                return m_repository;
            }
        }

        /// <summary>
        /// Rebuilds each volume path by joining cid.path with the ContentFile names, the reverse of
        /// what AddToRepository records; extractedFiles is passed to the repository's Unpack.
        /// </summary>
        public void UnpackCid(Cid cid, string toDir, List<string> extractedFiles)
        {
            string [] includes=null;
            // Only a Cid marked as a referrer with a non-empty offset limits extraction to that
            // one entry; otherwise includes stays null.
            if (cid.referrer != null && cid.referrer.Value && !String.IsNullOrEmpty(cid.offset))
                includes = new string[] { cid.offset };
            List<string> volumes = new List<string>();
            foreach (ContentFile cf in cid.ContentFile)
            {
                volumes.Add(Path.Combine(cid.path, cf.Value));
            }
			Env.addDebug(String.Format("RepositoryHelper:unpackcid '{0}' to '{1}'",cid.str(),toDir));
            if (includes!=null)
				Env.addDebug("Includes",String.Join(",",includes));
            m_repository.Unpack(volumes.ToArray(), toDir, includes, extractedFiles);
        }

        /// <summary>
        /// Treats the archive as a single volume, with no include filter and no list of extracted
        /// files.
        /// </summary>
        public void UnpackArchive(string archivePath, string toDir)
        {
            List<string> volumes = new List<string>();
            volumes.Add(archivePath);
            m_repository.Unpack(volumes.ToArray(), toDir, null, null);
        }

        /// <summary>
        /// Returns a map from each volume name to its size, using 0 when the size list is shorter;
        /// a repeated volume name keeps the last size, and the user and password are passed as
        /// empty strings.
        /// </summary>
        public Dictionary<string, long> Pack(string sourcePath, string dstFilePath)
        {
            List<string> vol = new List<string>();
            List<long> volsizes = new List<long>();
            Repository.Pack(sourcePath, dstFilePath, null, null, CompressLevel, SplitSize, vol, volsizes, "", "");
            Dictionary<string, long> r = new Dictionary<string, long>();
            for (int i=0; i<vol.Count;i++)
                r[vol[i]] = (volsizes.Count>i)?volsizes[i]:0;
            return r;
        }
        public static string DefaultDumpDirectory
        {
            // Static, so it can be read without creating a helper or connecting.
            get { return psarepository.Repository.getDumpDirectory(); }
        }
		/// <summary>
		/// This and the following Log methods forward the message to the wrapped repository
		/// unchanged.
		/// </summary>
		public void LogError(string msg)
		{
			m_repository.LogError(msg);
		}
		public void LogWarning(string msg)
		{
			m_repository.LogWarning(msg);
		}
		public void LogInfo(string msg)
		{
			m_repository.LogInfo(msg);
		}
		public void LogDebug(string msg)
		{
			m_repository.LogDebug(msg);
		}
		public void LogTrace(string msg)
		{
			m_repository.LogTrace(msg);
		}
    }

	/// <summary>
	/// Extends CommonParameters with the repository connection and session details a restore reads;
	/// both pointer fields stay IntPtr.Zero unless they are assigned.
	/// </summary>
	public class RestoreParams : CommonParameters
	{
		public string m_sessionPath;
		public string m_repositoryUrl;
		public string m_repositoryLogin;
		public string m_repositoryPassword;
		public IntPtr m_repositoryPointer = IntPtr.Zero;
		public IntPtr m_loggerPointer = IntPtr.Zero;
		public string m_originalDumpVersion;

		public RestoreParams()
		{
		}
	}
}
