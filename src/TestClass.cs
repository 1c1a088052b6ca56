/*
 * Lists an assembly's method names by running AssemblyLoader inside a temporary AppDomain, which
 * is unloaded afterwards, even on failure. The loader is created from its own assembly file and
 * called through a proxy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Calmefen.Common
{
    class TestClass
    {
        public List<string> GetMethodList(FileInfo assemblyLocation)
        {
            AppDomain domain = AppDomain.CreateDomain("myDomain");
            try
            {
                var type = typeof(AssemblyLoader);
                if (type.Assembly != null)
                {
                    var loader = (AssemblyLoader)domain.CreateInstanceFrom(type.Assembly.Location, type.FullName).Unwrap();
                    return loader.GetMethodNames(assemblyLocation.FullName);
                }

                return null;
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
