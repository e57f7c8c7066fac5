using System.Text.RegularExpressions;
using System.Xml.Linq;
using ObsaRex.Services;
using Xunit;

namespace ObsaRex.Tests.Resources;

/// <summary>
/// The strings dictionaries against the keys the code reads. The keys are found by scanning src,
/// so a new Loc.T/Loc.F call, DynamicResource or L property needs its text here to pass.
/// </summary>
public class StringsTests
{
    private static readonly string Src = Path.Combine(FindRoot(), "src");

    [Fact]
    public void EveryKeyTheCodeReadsHasItsTextInEnglishAndRussian()
    {
        var (keys, argCounts) = KeysInSource();
        foreach (var lang in new[] { "en", "ru" })
        {
            var texts = Load($"Themes/Strings.{lang}.xaml");
            Assert.Empty(keys.Where(k => !texts.ContainsKey(k)).Select(k => $"{lang}: {k} missing"));
            // Loc.F keys hold exactly {0}..{n-1} of their n arguments; every other text is shown as
            // it stands, so it holds none.
            var wrong = keys.Where(k => !Placeholders(texts[k]).SetEquals(
                Enumerable.Range(0, argCounts.GetValueOrDefault(k)).Select(i => $"{{{i}}}")));
            Assert.Empty(wrong.Select(k => $"{lang}: {k} = \"{texts[k]}\""));
            foreach (var (key, n) in argCounts)
                _ = string.Format(texts[key], new object[n]);
        }
        // English is the fallback, so no language file adds a key that English lacks.
        Assert.Empty(Load("Themes/Strings.en.xaml").Keys.Except(keys));
    }

    [Fact]
    public void EveryLanguageLoadsAndEveryBindingHasItsProperty()
    {
        var english = Load("Themes/Strings.en.xaml").Keys.ToHashSet();
        foreach (var code in LanguageHelper.Supported)
            Assert.Empty(Load(LanguageHelper.FileFor(code)).Keys.Except(english));

        var properties = Regex.Matches(Read("Converters/L.cs"), @"public string (\w+) =>")
            .Select(m => m.Groups[1].Value).ToHashSet();
        var bound = Regex.Matches(Read("MainWindow.xaml"), @"conv:L\.I\}, Path=(\w+)").Select(m => m.Groups[1].Value);
        Assert.Empty(bound.Except(properties));
    }

    /// <summary>
    /// Every key the code reads, and for the Loc.F keys the number of format arguments their
    /// callers pass.
    /// </summary>
    private static (HashSet<string> Keys, Dictionary<string, int> ArgCounts) KeysInSource()
    {
        var keys = new HashSet<string>();
        var argCounts = new Dictionary<string, int>();
        var files = Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                     && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));
        foreach (var file in files)
        {
            string text = File.ReadAllText(file);
            if (file.EndsWith(".xaml") && !file.Contains($"Themes{Path.DirectorySeparatorChar}"))
            {
                // DynamicResource keys and the info buttons' Tag keys.
                keys.UnionWith(Regex.Matches(text, @"\bL_\w+").Select(m => m.Value));
                continue;
            }
            if (!file.EndsWith(".cs")) continue;
            // Literal keys, whether passed to Loc.T/Loc.F directly or through a variable.
            foreach (Match m in Regex.Matches(text, @"""(L_\w+)"""))
            {
                // A key ending in '_' is a prefix: "L_Test_Step_" + the key of a SelfTest step.
                if (!m.Groups[1].Value.EndsWith('_'))
                    keys.Add(m.Groups[1].Value);
                else
                {
                    Assert.Equal("L_Test_Step_", m.Groups[1].Value);
                    keys.UnionWith(Regex.Matches(Read("Services/SelfTest.cs"), @"new\([^;]*?,\s*(?:true|false),\s*""(\w+)""")
                        .Select(s => "L_Test_Step_" + s.Groups[1].Value));
                }
            }
            // The L properties without a key of their own read "L_" + their name.
            if (file.EndsWith($"Converters{Path.DirectorySeparatorChar}L.cs"))
                keys.UnionWith(Regex.Matches(text, @"public string (\w+) => T\(\);").Select(m => "L_" + m.Groups[1].Value));

            foreach (Match call in Regex.Matches(text, @"\bLoc\.F\("))
            {
                var args = Arguments(text, call.Index + call.Length);
                var named = Regex.Matches(args[0], @"""(L_\w+)""").Select(m => m.Groups[1].Value).ToList();
                // Loc.F(key, ...) with key a variable: the statement compares it with its key.
                if (named.Count == 0 && Regex.IsMatch(args[0].Trim(), @"^\w+$"))
                {
                    int start = text.LastIndexOfAny(new[] { ';', '{', '}' }, call.Index) + 1;
                    named.AddRange(Regex.Matches(text[start..call.Index], $@"\b{args[0].Trim()}\s*==\s*""(L_\w+)""")
                        .Select(m => m.Groups[1].Value));
                }
                Assert.True(named.Count > 0, $"{Path.GetFileName(file)}: no key in Loc.F({args[0]}, ...)");
                foreach (var key in named)
                {
                    if (argCounts.TryGetValue(key, out int n))
                        Assert.True(n == args.Count - 1, $"{key}: callers pass {n} and {args.Count - 1} arguments");
                    argCounts[key] = args.Count - 1;
                }
            }
        }
        return (keys, argCounts);
    }

    /// <summary>The top-level arguments of the call whose argument list starts at <paramref name="i"/>.</summary>
    private static List<string> Arguments(string text, int i)
    {
        var args = new List<string>();
        int depth = 0, from = i;
        for (; ; i++)
        {
            char c = text[i];
            if (c is '"' or '\'')
            {
                // Skips a string or char literal, escapes included.
                for (i++; text[i] != c; i++)
                    if (text[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}')
            {
                if (depth-- > 0) continue;
                args.Add(text[from..i]);
                return args;
            }
            else if (c == ',' && depth == 0)
            {
                args.Add(text[from..i]);
                from = i + 1;
            }
        }
    }

    private static HashSet<string> Placeholders(string text) =>
        Regex.Matches(text, @"\{[^{}]*\}").Select(m => m.Value).ToHashSet();

    private static Dictionary<string, string> Load(string path)
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        return XDocument.Load(Path.Combine(Src, path)).Root!.Elements()
            .ToDictionary(e => (string)e.Attribute(x + "Key")!, e => e.Value);
    }

    private static string Read(string path) => File.ReadAllText(Path.Combine(Src, path));

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ObsaRex.slnx")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("ObsaRex.slnx not found above the test output.");
        return dir.FullName;
    }
}
