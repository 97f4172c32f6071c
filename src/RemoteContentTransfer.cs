/*
 * Fetches directory and mail content from a remote agent over .NET Remoting and saves it to local
 * archive files. The constructor builds the connection, gets a proxy to the remote content
 * handler, asks it to initialise storage and reads that storage's file-system settings. Each Get
 * method first has the handler build an archive on the remote side and then downloads the file it
 * names. Both steps go through ExecuteWithConnectionCheck, which retries on socket errors. Cleanup
 * calls the handler's Cleanup and releases the remote file system.
 */
namespace psadumpagent
{
    using System;
    using System.Net.Sockets;
    using System.Threading;
    using psabackupcommon;
    using ForeignMigratorCore;
    using CrossSysAgentSup;
    using Logger = psabackupcommon.Logger;

    public class RemoteContentTransfer
    {
        private readonly ConnectionParameters m_connParams;
        private readonly IContentHandler m_contentHandler;
        private readonly FileSystemSettings m_remoteFileSystemSettings;

        /// <summary>
        /// transportType must name a ConnectionParameters.TransportType member, matched without
        /// regard to case, or Enum.Parse throws. An unparsable agentUrl makes the Uri constructor
        /// throw. Each instance gets a fresh session key.
        /// </summary>
        public RemoteContentTransfer(string agentUrl, string agentLogin, string agentPassword, string transportType)
        {
            Logger.Logger.Debug(
                string.Format("Initializing RemoteContentTransfer. Agent URL: '{0}', Transport type: {1}", agentUrl,
                              transportType));
            m_connParams = new ConnectionParameters(new Uri(agentUrl), ConnectionParameters.SystemType.ZalnotorLinux,
                                                    agentLogin, agentPassword)
            {
                Transport =
                    (ConnectionParameters.TransportType)
                    Enum.Parse(typeof(ConnectionParameters.TransportType), transportType, true),
                m_sessionKey = Guid.NewGuid()
            };
            WindowsScoutProxy.ConfigureRemoting(m_connParams);
            // Activator.GetObject only creates a proxy. InitStorage below is the first call that
            // reaches the agent, and it is not retried on socket errors.
            m_contentHandler =
                (IContentHandler) Activator.GetObject(typeof(IContentHandler),
                                                      m_connParams.GetRemotingObjectUri(typeof(IContentHandler)));
            string contentDir = m_contentHandler.InitStorage();
            Logger.Logger.Debug(string.Format("Remote storage path: '{0}'", contentDir));
            // The settings built from the storage path are reused by every download and by
            // Cleanup.
            m_remoteFileSystemSettings = RemoteFileSystem.GetFileSystemSettings(m_connParams, contentDir);
        }

        /// <summary>
        /// Runs action up to five times, retrying only on SocketException and sleeping five seconds
        /// after each failure, the last one included. After five failures, which is about 25
        /// seconds of waiting, it throws ConnectionLostException carrying the last socket error.
        /// Any other exception passes straight through. On each retry the whole action runs again.
        /// </summary>
        private void ExecuteWithConnectionCheck(Action action)
        {
            SocketException lastFault = null;
            const int maxConnectionAttempts = 5;
            for (int attemptCount = 0; attemptCount < maxConnectionAttempts; ++attemptCount)
            {
                try
                {
                    action.Invoke();
                    return;
                }
                catch (SocketException ex)
                {
                    lastFault = ex;
                    Logger.Logger.Error(string.Format("Unable to connect. Reconnect: {0}.", attemptCount + 1), ex);
                    Thread.Sleep(5000);
                }
            }
            throw new ConnectionLostException("Transfer was stopped because of no connection.", lastFault);
        }

        public void GetDirectoryContent(string remotePath, string localArchiveFile, 
            System.Collections.Generic.List<string> includes, System.Collections.Generic.List<string> excludes,
            string user, string password)
        {
            Logger.Logger.Debug(string.Format("Add content of remote location `{0}` to ZIP archive", remotePath));
            string remoteArchiveFilePath = "";
            // Building and downloading are retried separately, so a socket error while downloading
            // does not rebuild the archive. The path reaches the next step through the closure.
            ExecuteWithConnectionCheck(() => { remoteArchiveFilePath = m_contentHandler.GetDirectoryContent(remotePath, includes, excludes, user, password); });

            Logger.Logger.Debug(string.Format("Downloading `{0}` from remote file system", remoteArchiveFilePath));
            // A remote file system handle is obtained on each call from the shared parameters and
            // settings; Cleanup releases it with the same pair.
            IRemoteFileSystem remoteFs = RemoteFileSystem.GetRemoteFileSystem(m_connParams, m_remoteFileSystemSettings);
            ExecuteWithConnectionCheck(() => remoteFs.DownloadFile(remoteArchiveFilePath, localArchiveFile, true, -1));
            Logger.Logger.Debug(string.Format("Content of remote location `{0}` downloaded to local archive file `{1}`",
                                              remotePath, localArchiveFile));
        }

        public void GetMailContent(string domain, System.Collections.Generic.List<string> mailboxes, string localArchiveFile)
        {
            Logger.Logger.Debug(string.Format("Add mail content of domain `{0}` to ZIP archive", domain));
            string remoteArchiveFilePath = "";
            ExecuteWithConnectionCheck(() => { remoteArchiveFilePath = m_contentHandler.GetMailContent(domain, mailboxes); });
            Logger.Logger.Debug(string.Format("Downloading `{0}` from remote file system", remoteArchiveFilePath));
            IRemoteFileSystem remoteFs = RemoteFileSystem.GetRemoteFileSystem(m_connParams, m_remoteFileSystemSettings);
            ExecuteWithConnectionCheck(() => remoteFs.DownloadFile(remoteArchiveFilePath, localArchiveFile, true, -1));
            Logger.Logger.Debug(string.Format("Content of mail for domain `{0}` downloaded to local archive file `{1}`",
                                              domain, localArchiveFile));
        }

        /// <summary>
        /// Neither call is wrapped in the retry helper, so a socket error here propagates at once.
        /// </summary>
        public void Cleanup()
        {
            Logger.Logger.Debug("Cleanup RemoteContentTransfer");
            m_contentHandler.Cleanup();
            RemoteFileSystem.ReleaseRemoteFileSystem(m_connParams, m_remoteFileSystemSettings);
        }

    }
}
