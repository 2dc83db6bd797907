/*
 * Carries a set of contract DLL images, reports their name, ticks and size, and loads them into
 * the process on demand. LoadDll loads every image once and caches the result. BeginCall hooks an
 * AppDomain's AssemblyResolve so references among these DLLs resolve to the in-memory assemblies,
 * and returns a Disposer that unhooks the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UtilitiesLib;

namespace WebApiCommon.Contract
{
    // KERNEL へリクエストするためのもの

    public class ContractDlls
    {
        public ContractDllBody[] DllBodies { get; set; }

        public ContractDllInfo[] GetDllInfos()
        {
            if (DllBodies == null)
            {
                return null;
            }
            return DllBodies.Select(body => body.GetInfo()).ToArray();
        }

        public static ContractDlls Create(ContractDllBody[] dlls)
        {
            return new ContractDlls { DllBodies = dlls };
        }

        private Assembly _firstAssembly;
        private Dictionary<string, Assembly> _loadedAssemblyDic;

        /// <summary>
        /// アセンブリをロードします。
        /// 全てロードし、最初の 1 個目を返します。通常は 1 ファイルしか送って来ないですが。
        /// </summary>
        public Assembly LoadDll()
        {
            // Later calls return the cached first assembly without reloading, even if DllBodies
            // has changed since.
            if (_firstAssembly != null) // 既にロードしてます。
            {
                return _firstAssembly;
            }

            if (DllBodies == null || DllBodies.Length <= 0)
            {
                return null;
            }

            var loadAssemblies = new List<Assembly>();
            foreach (var body in DllBodies)
            {
                var loadAssembly = Assembly.Load(body.Bytes);
                loadAssemblies.Add(loadAssembly);
            }

            // ToDictionary throws if two images share a FullName.
            _loadedAssemblyDic = loadAssemblies.ToDictionary(assembly => assembly.FullName);

            return _firstAssembly = loadAssemblies.First();
        }

        public IDisposable BeginCall(AppDomain domain)
        {
            domain.AssemblyResolve += AssemblyResolveHandler;

            return new Disposer(() =>
            {
                domain.AssemblyResolve -= AssemblyResolveHandler;
            });
        }
        /// <summary>
        /// Matches the requested name exactly against each loaded assembly's FullName, so LoadDll
        /// must have run before any resolve event reaches this handler. Unknown names return null
        /// to let other resolution continue.
        /// </summary>
        private Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            // 今は、署名を使わず、dll のビットトゥービット完全が保証されているので、バージョンははっきりしなくて厳格じゃなくても OK にしているはず。
            string name = args.Name;
            if (_loadedAssemblyDic.TryGetValue(name, out Assembly assembly))
            {
                return assembly;
            }

            return null;
        }
    }
}
