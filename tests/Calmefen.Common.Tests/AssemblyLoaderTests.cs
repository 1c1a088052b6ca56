/*
 * Checks AssemblyLoader and TestClass.GetMethodList against a small driver assembly compiled from
 * source at run time. The static Lazy compiles it once, on first use, and every test in the class
 * shares that one DLL. The sample class gives each lookup something to find: a read-only property,
 * a constructor-set property, an unset property, an indexer, a two-parameter method and an
 * overloaded method.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class AssemblyLoaderTests
    {
        /// <summary>
        /// If compilation fails, Assert.Empty throws inside the Lazy, so whichever test touches the
        /// path first fails.
        /// </summary>
        static readonly Lazy<string> driverPath = new Lazy<string>(() =>
        {
            var path = Path.Combine(TestUtil.TempDir(), "SampleDriver.dll");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path },
                @"public class SampleDriver
                  {
                      public SampleDriver() { Rate = 9600; }
                      public string Port { get { return ""COM3""; } }
                      public int Rate { get; set; }
                      public string Note { get; set; }
                      public int this[int index] { get { return index; } }
                      public void OpenPort(string host, int portNo) { }
                      public void Write(int value) { }
                      public void Write(string text) { }
                  }");
            Assert.Empty(result.Errors);
            return path;
        });

        [Fact]
        public void GetMethodList_ListsPublicMethodsOfTheAssemblyTypes()
        {
            var names = new TestClass().GetMethodList(new FileInfo(driverPath.Value));

            Assert.Contains("OpenPort", names);
            // Property getters show up under their accessor names.
            Assert.Contains("get_Port", names);
            // Both Write overloads are listed, so names are not deduplicated.
            Assert.Equal(2, names.Count(n => n == "Write"));
        }

        [Fact]
        public void GetParameterNames_NamesTheParametersOfOneMethod()
        {
            var loader = new AssemblyLoader();

            Assert.Equal(new[] { "host", "portNo" }, loader.GetParameterNames(driverPath.Value, "OpenPort"));
            Assert.Null(loader.GetParameterNames(driverPath.Value, "Missing"));
            // Null is returned for a method that does not exist and also for an overloaded name
            // such as Write, where one parameter list cannot be chosen.
            Assert.Null(loader.GetParameterNames(driverPath.Value, "Write"));
        }

        [Fact]
        public void GetDriverParameterList_ReadsThePropertiesOfTheCreatedDriver()
        {
            var parameters = new AssemblyLoader().GetDriverParameterList(driverPath.Value);

            // Entries are "name=value" read from a new instance: Rate reflects its constructor
            // value, Note is unset and so empty, and the indexer does not appear. The list is
            // sorted because its order is not part of the check.
            Assert.Equal(new[] { "Note=", "Port=COM3", "Rate=9600" }, parameters.OrderBy(p => p));
        }

        [Fact]
        public void LoadAssembly_ReturnsCodeBasesOrNullForAMissingFile()
        {
            var loader = new AssemblyLoader();

            // Code bases are URI-style paths with forward slashes; a file that does not exist
            // gives null.
            Assert.Contains(loader.LoadAssembly(driverPath.Value), c => c.EndsWith("/SampleDriver.dll"));
            Assert.Null(loader.LoadAssembly(Path.Combine(TestUtil.TempDir(), "none.dll")));
        }
    }
}
