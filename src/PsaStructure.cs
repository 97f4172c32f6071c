/*
 * Declares the lookups used over accounts and domains: resellers, clients, the administrator,
 * domains, their ids, GUIDs, IP addresses and virtual hosts. Every query is abstract except
 * GetDomainFromId. Each subclass decides where the data comes from, while the base class only
 * holds the shared environment object.
 */
namespace psadumpagent {
	using Microsoft.Win32;
	using PSA.MailProvider;
	using System;
	using System.Web;
	using System.Collections;
	using System.Collections.Generic;
	using psabackupcommon;
	using psabackupcommon.Logger;
	using PSAContentFile;
	using Psa.Backup.Exceptions;
	using aspnet_isapi;

	#region class PsaStructure
	/// <summary>
	/// Subclasses receive the environment through the constructor and reach it only through the
	/// protected Env property.
	/// </summary>
	public abstract class PsaStructure {

		#region constructors
		/// <summary>
		/// A null environment is rejected here, so Env is never null in a constructed subclass.
		/// </summary>
		public PsaStructure(CommonEnv env) {
			if (env == null) {
				throw new ArgumentNullException("env");
			}
			m_env = env;
		}
		#endregion

		#region members

		#region variables
		private CommonEnv m_env;
		#endregion

		#region properties
		protected CommonEnv Env
		{
			get { return m_env; }
		}
		#endregion

		#endregion members

		#region methods
		#region Reseller/Client methods
		abstract public string[] GetResellers();

		/// <summary>
		/// The batch lookups take an array of ids and also return missedIds as an out value;
		/// callers such as GetDomainFromId may ignore it.
		/// </summary>
		abstract public string[] GetResellersFromId(string[] ids, out string[] missedIds);

		abstract public string[] GetClients(string ownerLogin);

		abstract public string[] GetClientsFromId(string[] ids, out string[] missedIds);

		abstract public string GetAccountNameFromId(string accountId);

		abstract public string GetAccountParentId(string accountLogin);
		#endregion

		#region Administrator/Reseller/Client methods
		abstract public bool IsAdmin(string accountLogin);

		abstract public bool IsClient(string accountLogin);

		abstract public bool IsReseller(string accountLogin);
		#endregion

		#region Domain methods
		abstract public string[] GetDomains(string ownerLogin);

		abstract public string[] GetDomainsFromId(string[] ids, out string[] missedIds);

		/// <summary>
		/// Wraps the batch GetDomainsFromId for a single id. Returns null for a null or empty id,
		/// and also whenever the batch result does not hold exactly one entry; missedIds is not
		/// inspected.
		/// </summary>
		public string GetDomainFromId(string id) {
			if (!String.IsNullOrEmpty(id)) {
				string[] missedIds;
				string[] retValue = GetDomainsFromId(new string[] { id }, out missedIds);
				if (retValue.Length == 1) {
					return retValue[0];
				}
			}
			return null;
		}

		abstract public string GetDomainId(string domainName);

		abstract public string GetDomainAscName(string domainName);

		abstract public string GetAdminId();

		abstract public string GetAdminGuid();

		abstract public string[] GetAdminClients();

		abstract public string[] GetAdminDomains();

		abstract public string[] GetAllAccounts();

		abstract public string[] GetAllDomains();

		#endregion

		#region GUID methods

		abstract public string GetAccountGuid(string accountLogin);

		abstract public string GetAccountId(string accountLogin);

		abstract public string[] GetAccountIps(string accountLogin);

		abstract public string GetAccountIpType(string accountLogin, string ipAddress);

		abstract public string GetDomainGuid(string domainName);

		abstract public IList<string> GetDomainIps(string domainName);

		abstract public bool IsDomainWithHosting(string domainName);
		#endregion

		abstract public string GetDomainOwnerId(string domainName);
		abstract public IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName);
		abstract public List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains);

		#endregion
	}
	#endregion

}
