/*
 * Finds a plug-in assembly in the work directory that implements IMsSqlScriptGenerator, then hands
 * it the stored SQL connection to write database scripts. Each candidate file is first checked
 * inside a throwaway AppDomain, and only then loaded into the current domain. The first file that
 * loads and yields an instance is used. Loading happens in the constructor, so a missing generator
 * surfaces as an exception when the object is created.
 */
using System;
using System.Reflection;
using psabackupcommon.Logger;
using psabackupcommon;
using System.Data.SqlClient;
using System.Diagnostics;

namespace psadumpagent
{
    public class MsSqlScriptGenerator
    {
        SqlConnection m_connection;
        CommonEnv m_env;

        psabackupcommon.IMsSqlScriptGenerator m_generator;

        public MsSqlScriptGenerator( SqlConnection con, CommonEnv env )
        {
            m_env = env;
            m_connection = con;
            m_generator = loadGenerator();
        }

        private psabackupcommon.IMsSqlScriptGenerator loadGenerator()
        {
            Logger.Debug("Load MSSQL script generator");

            string[] files = AssemblyLoader.GetAssemblyFiles( Config.WorkDirectory, "psaMssql*Backup.dll" );
            // Sorting and then reversing gives descending name order, so the lexicographically
            // highest file is tried first, e.g. psaMssql2008Backup.dll before
            // psaMssql2005Backup.dll.
            Array.Sort( files ); 
            Array.Reverse( files );
            foreach ( string file in files )
            {
                if ( isSuitableGenerator(file) )
                {
                    IMsSqlScriptGenerator generator = loadGeneratorFromFile(file);
                    if( generator != null )
                    {
                        Logger.Debug("MSSQL script generator is loaded from file", file);
                        return generator;
                    }
                }
            }

            throw new ApplicationException("Could not find MSSQL script generator.");
        }

        private psabackupcommon.IMsSqlScriptGenerator loadGeneratorFromFile( string file )
        {
            Logger.Debug("Attempt to load generator from file", file);
            try
            {
                // Reached only for files the isolated check accepted; any failure here is logged
                // and yields null, so the caller moves on to the next file.
                Assembly generatorAssembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                Type implementationType = GeneratorProxy.GetGeneratorImplementationType(generatorAssembly);
                if ( implementationType != null )
                    return (psabackupcommon.IMsSqlScriptGenerator)Activator.CreateInstance(implementationType);
            }
            catch (Exception e)
            {
                Logger.IgnoreError(e);
            }

            return null;
        }

        private bool isSuitableGenerator( string file )
        {
            bool isSuitable = false;

            // The check runs in a separate domain so that assemblies it loads are discarded by the
            // unload below; any exception counts as unsuitable, and an unload failure is ignored.
            AppDomain ad = AppDomain.CreateDomain("GeneratorTestLoadingDomain");
            try
            {
                Type t = typeof(GeneratorProxy);
                GeneratorProxy generatorProxy = (GeneratorProxy)ad.CreateInstanceAndUnwrap(t.Assembly.FullName, t.FullName);

                isSuitable = generatorProxy.IsSuitableGenerator(file);
            }
            catch (Exception)
            {
            }

            try
            {
                AppDomain.Unload(ad);
            }
            catch (Exception)
            {
            }

            return isSuitable;
        }

        public void GenerateDatabaseScript( string dumpFilename )
        {
            m_generator.GenerateDatabaseScript( dumpFilename, m_connection );
        }
    }
}
