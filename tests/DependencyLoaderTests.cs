/*
 * Checks that, once COIWrapper's type initializer has run, an assembly that exists only in a data
 * folder under the application base directory can be loaded by name, while a name found nowhere
 * still fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Xunit;

public class DependencyLoaderTests
{
    [Fact]
    public void Job5_LoadsMissingAssemblyFromDataFolder()
    {
        // An assembly with one public type, written where normal probing does not look.
        string data = Path.Combine(AppContext.BaseDirectory, "data");
        Directory.CreateDirectory(data);
        var builder = new PersistedAssemblyBuilder(new AssemblyName("DataOnlyDependency"), typeof(object).Assembly);
        builder.DefineDynamicModule("DataOnlyDependency").DefineType("InData", TypeAttributes.Public).CreateType();
        builder.Save(Path.Combine(data, "DataOnlyDependency.dll"));

        // The load below depends on this initializer, so it is forced to run before any load is
        // attempted.
        RuntimeHelpers.RunClassConstructor(typeof(COIWrapper).TypeHandle);

        Assert.NotNull(Assembly.Load("DataOnlyDependency").GetType("InData"));
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("NowhereDependency"));
    }
}
