/*
 * Inspects an assembly file through reflection: it loads it and lists the code bases of every
 * assembly in the domain, lists its method names, finds the parameter names of a named method, or
 * creates an instance of its first exported class and reads its property values. The class derives
 * from MarshalByRefObject so it can be created in another AppDomain and called through a proxy.
 * Each method attaches a resolve handler that looks for dependencies in the target file's
 * directory and detaches it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Calmefen.Common
{
    internal class AssemblyLoader : MarshalByRefObject
    {
        public List<string> LoadAssembly(string assemblyPath)
        {
            try
            {
                // The loaded assembly is not kept; the result lists the code base of every
                // assembly now in the domain, including earlier ones. A missing file gives null,
                // while other load errors propagate.
                Assembly.LoadFrom(assemblyPath);

                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.CodeBase).ToList();
            }
            catch (FileNotFoundException)
            {
            }

            return null;
        }

        public List<string> GetMethodNames(string assemblyPath)
        {
            var directory = new DirectoryInfo(Path.GetDirectoryName(assemblyPath));
            // The lambda is stored in a variable so the same delegate instance can be removed in
            // the finally block; a fresh lambda would not match and the handler would stay
            // attached.
            ResolveEventHandler resolver = (s, e) => OnReflectionOnlyResolve(e, directory);
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolver;

            var result = new List<string>();
            try
            {
                var reflectionOnlyAssembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);
                // GetTypes throws if a dependency cannot be resolved; the finally block still
                // detaches the handler.
                foreach (Type currentType in reflectionOnlyAssembly.GetTypes())
                {
                    // GetMethods returns public instance and static methods, including inherited
                    // ones, so names such as ToString repeat for each type and for each overload;
                    // duplicates are kept.
                    foreach (var methodInfo in currentType.GetMethods())
                    {
                        result.Add(methodInfo.Name);
                    }
                }
            }
            finally
            {
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolver;
            }
            return result;
        }

        public List<string> GetParameterNames(string assemblyPath, string methodName)
        {
            var directory = new DirectoryInfo(Path.GetDirectoryName(assemblyPath));
            ResolveEventHandler resolver = (s, e) => OnReflectionOnlyResolve(e, directory);
            // Loaded before the handler is attached, so a load that throws leaves no handler
            // behind; dependencies are resolved later, by GetTypes.
            var reflectionOnlyAssembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);

            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolver;

            try
            {

                foreach (Type currentType in reflectionOnlyAssembly.GetTypes())
                {
                    // The search stops at the first type with a public method of that name,
                    // inherited ones included. If the name is overloaded, GetMethod throws, and
                    // the catch below turns that into null.
                    var method = currentType.GetMethod(methodName);
                    if (method == null) continue;

                    return method.GetParameters().Select(p => p.Name).ToList();

                }
                return null;
            }
            catch
            {
                // Any failure, such as an ambiguous overload or an unresolvable dependency, gives
                // the same null as a method that was not found.
                return null;
            }
            finally
            {
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolver;
            }
        }

        public string[] GetDriverParameterList(string filename)
        {
            var directory = new DirectoryInfo(Path.GetDirectoryName(filename));
            ResolveEventHandler resolver = (s, e) => OnAssemblyResolve(e, directory);
            AppDomain.CurrentDomain.AssemblyResolve += resolver;

            try
            {
                var assembly = Assembly.LoadFrom(filename);

                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (!type.IsInterface)
                    {
                        // CreateInstance needs a public parameterless constructor. An abstract
                        // class or a class without one throws, and the catch turns that into an
                        // empty array.
                        var obj = assembly.CreateInstance(type.FullName);
                        var result = new List<string>();

                        foreach (var prop in type.GetProperties())
                        {
                            // Produces "Name=Value" entries, "Name=" for a null value; indexed
                            // properties have no single value and are left out.
                            if (prop.GetIndexParameters().Length > 0) continue;
                            result.Add(prop.Name + "=" + prop.GetValue(obj, null));
                        }

                        // Only the first exported non-interface type is reported; later types are
                        // never examined.
                        return result.ToArray();
                    }
                }

                return new string[0];
            }
            catch
            {
                return new string[0];
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolver;
            }
        }

        private Assembly OnReflectionOnlyResolve(ResolveEventArgs args, DirectoryInfo directory)
        {
            Assembly loadedAssembly = AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies()
              .FirstOrDefault(asm => string.Equals(asm.FullName, args.Name, StringComparison.OrdinalIgnoreCase));

            if (loadedAssembly != null)
            {
                return loadedAssembly;
            }

            var asmName = new AssemblyName(args.Name);
            var dependentAssemblyFilename = Path.Combine(directory.FullName, asmName.Name + ".dll");

            if (File.Exists(dependentAssemblyFilename))
            {
                return Assembly.ReflectionOnlyLoadFrom(dependentAssemblyFilename);
            }
            else
            {
                return Assembly.ReflectionOnlyLoad(args.Name);
            }
        }

        /// <summary>
        /// This mirrors OnReflectionOnlyResolve for the execution context: already loaded
        /// assemblies are checked first, then the directory file, then a load by full name.
        /// </summary>
        private Assembly OnAssemblyResolve(ResolveEventArgs args, DirectoryInfo directory)
        {
            Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
              .FirstOrDefault(asm => string.Equals(asm.FullName, args.Name, StringComparison.OrdinalIgnoreCase));

            if (loadedAssembly != null)
            {
                return loadedAssembly;
            }

            var asmName = new AssemblyName(args.Name);
            var dependentAssemblyFilename = Path.Combine(directory.FullName, asmName.Name + ".dll");

            if (File.Exists(dependentAssemblyFilename))
            {
                return Assembly.LoadFrom(dependentAssemblyFilename);
            }
            else
            {
                return Assembly.Load(args.Name);
            }
        }
    }
}
