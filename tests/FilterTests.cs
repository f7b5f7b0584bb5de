/*
 * Checks how the converter chooses which types and members to convert: by marker attribute,
 * blacklist file, auto mode, named types, cherry-picked members and the class index. It first
 * works end to end through Main, then calls the filter classes directly on a module read from the
 * compiled Source. Each Convert or Module call compiles Source afresh.
 */
using System.IO;
using System.Linq;
using cil2as.Configuration;
using Mono.Cecil;
using Xunit;

namespace cil2as.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Marked carries the attribute, Plain has only one marked method, S has an extern instance
        /// method, Changed is a delegate and Top sits in the global namespace.
        /// </summary>
        private const string Source = @"
using System; using System.Runtime.CompilerServices;
namespace Ns {
    public class MarkerAttribute : Attribute {}
    [Marker] public class Marked { public void M() {} public class Inner { public int F; } }
    public class Plain { [Marker] public void Kept() {} public void Dropped() {} public int Field; public class Nested {} }
    public delegate void Changed(object sender, int value);
    public struct S { public int X; [MethodImpl(MethodImplOptions.InternalCall)] public extern void Native(); }
}
public class Top {}";

        private static Conversion Convert(params string[] options)
        {
            return new Conversion(Source).Run(options);
        }

        private static ModuleDefinition Module()
        {
            return ModuleDefinition.ReadModule(new Conversion(Source).Assembly);
        }

        private static IMemberDefinition Member(ModuleDefinition module, string type, string name)
        {
            var t = module.GetType(type);
            // Methods and fields are searched together by name, and Single throws if a name
            // matches more than one member.
            return t.Methods.Concat<IMemberDefinition>(t.Fields).Single(m => m.Name == name);
        }

        [Fact]
        public void WithoutFilterEveryTypeIsConverted()
        {
            var c = Convert();
            Assert.Equal(0, c.ExitCode);
            Assert.True(c.Exists("Ns/Marked.as") && c.Exists("Ns/Plain.as") && c.Exists("Ns/S.as") && c.Exists("Top.as"));
            // No Ignoring message means nothing was filtered out.
            Assert.DoesNotContain("Ignoring", c.Errors);
        }

        [Fact]
        public void MarkerAttributeKeepsOnlyMarkedTypes()
        {
            // Plain is dropped even though one of its methods is marked, because the message names
            // the type as unmarked.
            var c = Convert("--filter=Ns.MarkerAttribute");
            Assert.True(c.Exists("Ns/Marked.as"));
            Assert.False(c.Exists("Ns/Plain.as"));
            Assert.Contains("Ignoring type 'Ns.Plain' because it is not marked with Ns.MarkerAttribute.", c.Errors);

            c = Convert("--filter=Ns.Missing");
            // Naming an attribute the assembly does not define stops the run with exit code 1.
            Assert.Equal(1, c.ExitCode);
            Assert.Contains("Attribute 'Ns.Missing' not found in 'Sample'!", c.Errors);
        }

        [Fact]
        public void AutoModeLeavesOutBlacklistedMembers()
        {
            var c = new Conversion(Source);
            var blacklist = Path.Combine(c.Directory, "blacklist.txt");
            // Kept is both marked and listed, Dropped is only listed, and Ns.S names a whole type.
            File.WriteAllText(blacklist, "# left out\nNs.Plain::Dropped\nNs.Plain::Kept\n\nNs.S\n");
            c.Run("--auto", "--blacklist=" + blacklist, "--filter=Ns.MarkerAttribute");
            // Plain.as exists although Plain is unmarked, since auto mode takes whatever the lists
            // leave undecided.
            var plain = c.Read("Ns/Plain.as");
            // Kept survives its blacklist entry because its marker attribute wins.
            Assert.Contains("Kept", plain);
            Assert.DoesNotContain("Dropped", plain);
            Assert.False(c.Exists("Ns/S.as"));
            Assert.Contains("Ignoring method 'System.Void Ns.Plain::Dropped()' because it is blacklisted.", c.Errors);
        }

        [Fact]
        public void SpecificTypesAreNamedLikeReflectionNames()
        {
            // Nested types are named with + as in reflection, and the output file joins owner and
            // nested name with an underscore.
            var c = Convert("--type=Ns.Plain+Nested", "--type=Top");
            Assert.True(c.Exists("Top.as") && c.Exists("Ns/Plain_Nested.as"));
            // Naming a nested type does not bring its owner along.
            Assert.False(c.Exists("Ns/Plain.as"));
        }

        [Fact]
        public void CherryPickedMembersComeWithTheirTypesOnly()
        {
            var c = Convert("--member=Ns.Plain::Kept");
            var plain = c.Read("Ns/Plain.as");
            Assert.Contains("Kept", plain);
            Assert.DoesNotContain("Dropped", plain);
            // Only the picked member is written; neither the other method nor the field appears.
            Assert.DoesNotContain("Field", plain);
            Assert.False(c.Exists("Ns/Marked.as") || c.Exists("Top.as"));
            // Dropped is reported on exactly one line, so it is not ignored twice.
            Assert.Equal(1, c.Errors.Split('\n').Count(line => line.Contains("'System.Void Ns.Plain::Dropped()'")));
        }

        [Fact]
        public void ClassIndexListsTheConvertedTypes()
        {
            var c = Convert("--classindex", "--type=Ns.Plain", "--type=Top", "--type=Ns.Changed");
            // Without --libid the index is named after the assembly, Sample.
            var index = c.Read("SampleClassIndex.as");
            Assert.Contains("import Ns.Plain;", index);
            Assert.Contains("import Top;", index);
            Assert.DoesNotContain("Marked", index);
            // A delegate becomes Function and has no file to import.
            Assert.DoesNotContain("Changed", index);
            // Three types are requested, two are imported, and the index holds return 2.
            Assert.Contains("return 2;", index);
            Assert.Equal(0, c.ExitCode);
        }

        [Fact]
        public void GlobalPackageTakesTheGlobalNamespace()
        {
            // --libid names the index LibClassIndex.as, and --globalpackage sends Top into a
            // global folder and package.
            var c = Convert("--globalpackage", "--classindex", "--libid=Lib");
            Assert.True(c.Exists("global/Top.as"));
            Assert.Contains("import global.Top;", c.Read("LibClassIndex.as"));
        }

        [Fact]
        public void AutoModeTakesTheWhitelistOverTheBlacklist()
        {
            var module = Module();
            var marker = module.GetType("Ns.MarkerAttribute");
            // Kept and Dropped are both blacklisted, and only Kept also carries the marker
            // attribute.
            var blacklist = new BlacklistMemberDefinitionFilter(new[] {"Ns.Plain::Kept", "Ns.Plain::Dropped"});
            var auto = new AutoMemberDefinitionFilter(new AttributeFilter(marker), blacklist);
            Assert.True(auto.Filter(Member(module, "Ns.Plain", "Kept")).HasBeenAccepted);
            Assert.Equal("it is blacklisted", auto.Filter(Member(module, "Ns.Plain", "Dropped")).Reason);
            // Field is neither marked nor blacklisted, so auto mode accepts it.
            Assert.True(auto.Filter(Member(module, "Ns.Plain", "Field")).HasBeenAccepted);
            // What the lists leave undecided is taken, unless it is an extern call that cannot be marshalled.
            Assert.Equal("it's an extern instance method of a struct", auto.Filter(Member(module, "Ns.S", "Native")).Reason);
            Assert.True(new AutoMemberDefinitionFilter(NoMemberDefinitionFilter.Default, AnyMemberDefinitionFilter.Default).Filter(Member(module, "Ns.Plain", "Dropped")).HasBeenAccepted);
        }

        [Fact]
        public void NestedTypesGoWithTheirOwnersUnlessPickedAlone()
        {
            var module = Module();
            var names = new FilteredDefinitionProvider(AnyMemberDefinitionFilter.Default, new[] {module}).Types.Select(t => t.FullName);
            // Only top-level types are listed, since Inner and Nested go with their owners; the
            // names are sorted because the provider's order is not asserted.
            Assert.Equal(new[] {"Ns.Changed", "Ns.Marked", "Ns.MarkerAttribute", "Ns.Plain", "Ns.S", "Top"}, names.OrderBy(n => n, System.StringComparer.Ordinal));
            var whitelisted = new FilteredDefinitionProvider(new WhitelistFilter(AnyMemberDefinitionFilter.Default, new[] {"Ns.Marked+Inner"}), new[] {module});
            // A whitelist name in reflection form picks the nested type alone, and Cecil reports
            // it with a slash.
            Assert.Equal("Ns.Marked/Inner", whitelisted.Types.Single().FullName);
            var inner = module.GetType("Ns.Marked/Inner");
            // Blacklisting an owner blacklists its nested types, and the reason names the owner.
            Assert.Equal("'Ns.Marked' is blacklisted", new BlacklistMemberDefinitionFilter(new[] {"Ns.Marked"}).Filter(inner).Reason);
            // Neither Inner nor its field F is marked, so the field is accepted through its outer
            // type Marked.
            Assert.True(new AttributeFilter(module.GetType("Ns.MarkerAttribute")).Filter(inner.Fields[0]).HasBeenAccepted);
            // Nested is rejected: a marked method in Plain does not make Plain's nested types
            // marked.
            Assert.False(new AttributeFilter(module.GetType("Ns.MarkerAttribute")).Filter(module.GetType("Ns.Plain/Nested")).HasBeenAccepted);
            var picked = new CherryPickedMemberDefinitionProvider(new[] {module}, AnyMemberDefinitionFilter.Default, new[] {"Ns.Marked+Inner::F"});
            // Picking a member of a nested type yields its top-level owner as the only type.
            Assert.Equal("Ns.Marked", picked.Types.Single().FullName);
        }
    }
}
