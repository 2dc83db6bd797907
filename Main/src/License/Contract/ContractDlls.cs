/*
 * Holds contract DLLs as raw bytes and loads them into assemblies on the first LoadDll. LoadDll
 * caches the first assembly and a map from FullName to assembly. BeginCall hooks the given
 * AppDomain's AssemblyResolve to that map until the returned object is disposed, so LoadDll has to
 * run before any resolve event arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UtilitiesLib;
using WebApiCommon.Contract;

namespace Main.License.Contract {
	public class ContractDlls {
		Assembly _firstAssembly;
		Dictionary<string, Assembly> _loadedAssemblyDic;

		public ContractDllBody[] DllBodies { get; set; }

		public ContractDllInfo[] GetDllInfos() {
			var bodies = this.DllBodies;
			if(bodies == null) {
				return null;
			}

			return bodies.Select(body => body.GetInfo()).ToArray();
		}

		public static ContractDlls Create(ContractDllBody[] dlls) {
			return new ContractDlls { DllBodies = dlls };
		}

		public Assembly LoadDll() {
			var firstAssembly = _firstAssembly;
			// Later calls return the cached first assembly without reloading, even if DllBodies
			// was replaced.
			if(firstAssembly != null) {
				return firstAssembly;
			}

			var bodies = this.DllBodies;
			if(bodies == null || bodies.Length == 0) {
				return null;
			}

			var assemblies = new List<Assembly>();
			foreach(var body in bodies) {
				var assembly = Assembly.Load(body.Bytes);
				assemblies.Add(assembly);
			}

			// ToDictionary throws if two bodies load assemblies with the same FullName.
			this._loadedAssemblyDic = assemblies.ToDictionary(assembly => assembly.FullName);
			return _firstAssembly = assemblies.First();
		}

		public IDisposable BeginCall(AppDomain domain) {
			domain.AssemblyResolve += AssemblyResolveHandler;
			return new Disposer(() => {
				domain.AssemblyResolve -= AssemblyResolveHandler;
			});
		}

		Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args) {
			// Only an exact FullName match resolves; any other name returns null so resolution
			// continues elsewhere.
			var arg_Name = args.Name;

			Assembly assembly;
			if(this._loadedAssemblyDic.TryGetValue(arg_Name, out assembly)) {
				return assembly;
			}

			return null;
		}
	}
}
