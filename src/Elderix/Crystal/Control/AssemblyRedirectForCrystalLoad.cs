/*
 * Installs a one-time AssemblyResolve handler that answers failed loads of CrystalDecisions
 * assemblies from GAC_MSIL folders under the Windows directory. The handler takes the simple name
 * before the first comma, tries two fixed version folders in turn, and loads the first file that
 * exists.
 */
using System;
using System.IO;
using System.Reflection;

namespace Elderix.Crystal.Control
{
    public static class AssemblyRedirectForCrystalLoad
    {
        /// <summary>
        /// Set on the first SetupResolver call so that later calls do not add the handler again.
        /// </summary>
        private static bool _resolverWasSetup;

        public static void SetupResolver()
        {
            if (!_resolverWasSetup)
            {
                _resolverWasSetup = true;
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            }
        }

        /// <summary>
        /// Returns null for names outside CrystalDecisions, when neither candidate file exists, or
        /// when anything throws, which leaves the load failure to the runtime.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                if (args.Name.StartsWith("CrystalDecisions."))
                {
                    // For example, CrystalDecisions.Shared, Version=..., Culture=neutral yields
                    // CrystalDecisions.Shared.
                    string assname = args.Name.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)[0];
                    Assembly ass;
                    ass = GetIfExist(assname, "\\assembly\\GAC_MSIL\\" + assname + "\\13.0.2000.0__692fbea5521e1304\\");
                    if (ass != null)
                    {
                        return ass;
                    }
                    ass = GetIfExist(assname, "\\assembly\\GAC_MSIL\\" + assname + "\\13.0.2000.0_en_692fbea5521e1304\\");
                    if (ass != null)
                    {
                        return ass;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static Assembly GetIfExist(string fileName, string subFolder)
        {
            // The path is the Windows folder, then the subfolder (which starts with a backslash),
            // then the simple name plus .dll.
            string assFile = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + subFolder + fileName + ".dll";
            if (File.Exists(assFile))
            {
                return Assembly.LoadFile(assFile);
            }

            return null;
        }
    }
}
