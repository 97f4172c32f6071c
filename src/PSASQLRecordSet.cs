/*
 * Wraps an IPSARecordset and forwards cursor movement and value access to it, adding typed getters
 * that convert the string values returned by name. Only this assembly can create one. Disposing
 * the wrapper closes the underlying recordset.
 */
using System;
using System.Data.SqlClient;
using PsaFactory;

namespace psadumpagent
{
    public class PSASQLRecordSet: IDisposable
    {
        private IPSARecordset m_rs;
        internal PSASQLRecordSet(IPSARecordset rs)
        {
            m_rs = rs;
        }
        public void close()
        {
            m_rs.close();
        }
        public bool next()
        {
            return m_rs.next();
        }
        public int Count { get { return m_rs.Count; } }
        public string getItemByName(string Name)
        {
            return this[Name];
        }
        public bool isNull(int index)
        {
            return m_rs.isNull(index);
        }
        public bool isEmpty(int index)
        {
            return m_rs.isEmpty(index);
        }

        public string this[int Index]
        {
            get { return m_rs.getItem(Index); }
        }
        public string this[string name]
        {
            get { return m_rs.getItemByName(name); }
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for a null string and throws FormatException for text such as
        /// "abc".
        /// </summary>
        public int getInt32(string name)
        {
            return Convert.ToInt32(this[name]);
        }

        /// <summary>
        /// Convert.ToBoolean accepts "True" or "false" in any case and returns false for a null
        /// string.
        /// </summary>
        public bool getBool(string name)
        {
            return Convert.ToBoolean(this[name]);
        }

        /// <summary>
        /// Matching is case-insensitive, and numeric text is accepted too. A null value makes
        /// Enum.Parse throw ArgumentNullException.
        /// </summary>
        public T getEnum<T>(string name)
        {
            return (T)Enum.Parse(typeof(T), this[name], true);
        }

        /// <summary>
        /// Implemented explicitly, so it is reached through a using block or a cast to IDisposable.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.close();
        }
    }
}
