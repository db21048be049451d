/*
 * Tests MLString, which holds texts keyed by language and renders them as {%key%}value in key
 * order, through parsing, reading and setting languages, matching, concatenation, binary storage,
 * comparison and settings read from a MetaModel table. The class fixture deploys MetaModel.sql
 * into the shared in-memory context database and holds a connection open so that database lasts
 * across the tests. Tests needing other settings rewrite the MetaModel rows, then load MLString's
 * assembly afresh in a collectible load context so those rows are read again. Members of that copy
 * are reached by reflection or dynamic, because its MLString is a different type from the
 * referenced one.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Runtime.Loader;
using Microsoft.Data.Sqlite;
using Xunit;

/// <summary>
/// xUnit builds one ContextDatabase before this class's tests run and disposes it after them.
/// </summary>
public class MLStringTests : IClassFixture<MLStringTests.ContextDatabase>
{
    /// <summary>
    /// The canonical rendering, with en before ru, that several tests compare against.
    /// </summary>
    const string Greeting = "{%en%}Hello{%ru%}Привет";

    static MLString Parse(string text)
    {
        return MLString.Parse(new SqlString(text));
    }

    // Parse and render

    [Fact]
    public void ParseRendersLanguagesInKeyOrder()
    {
        // The text lists ru first, but rendering sorts the keys, so en comes first.
        MLString mls = Parse("{%ru%}Привет{%en%}Hello");
        Assert.False(mls.IsNull);
        Assert.Equal(Greeting, mls.ToString());
    }

    [Fact]
    public void ParsePutsPlainTextUnderEverySystemLanguage()
    {
        // Untagged text is copied under each system language, and the expected string relies on
        // the deployed system languages being en and ru.
        Assert.Equal("{%en%}plain text{%ru%}plain text", Parse("plain text").ToString());
    }

    [Theory]
    [InlineData("{%de%}Hallo{%ru%}Привет", "{%de%}Hallo{%en%}Привет{%ru%}Привет")]
    [InlineData("{%en%}Hello{%de%}Hallo", "{%de%}Hallo{%en%}Hello{%ru%}Hello")]
    public void ParseFillsMissingSystemLanguagesWithDefaultOrFirstValue(string text, string rendered)
    {
        // In the first case en is missing and takes the default language ru's value; in the second
        // the default ru is itself missing, so ru takes Hello, the first value in the text.
        Assert.Equal(rendered, Parse(text).ToString());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    public void ParseOfNullOrEmptyIsNull(string text)
    {
        MLString mls = Parse(text);
        // An empty string parses to the same null value as a null one.
        Assert.True(mls.IsNull);
        Assert.Equal("NULL", mls.ToString());
    }

    // Read a language

    [Fact]
    public void GetLangReadsOneLanguage()
    {
        MLString mls = Parse(Greeting);
        Assert.Equal("Hello", mls.GetLang("en"));
        Assert.Equal(2, mls.Count);
        // A missing, empty or null key gives null rather than throwing.
        Assert.Null(mls.GetLang("de"));
        Assert.Null(mls.GetLang(""));
        Assert.Null(mls.GetLang(null));
    }

    [Fact]
    public void GetLangOrDefaultTakesFirstListedKeyFoundElseDefault()
    {
        MLString mls = Parse(Greeting);
        // Keys are tried left to right: de is absent, so ru's value is returned.
        Assert.Equal("Привет", mls.GetLangOrDefault("de,ru,en"));
        // With no listed key found, the default language ru's value is used.
        Assert.Equal("Привет", mls.GetLangOrDefault("de"));
        // GetLangOrDefaultLang falls back to the language named in its second argument, even when
        // the first is null.
        Assert.Equal("Hello", mls.GetLangOrDefaultLang("de", "en"));
        Assert.Equal("Hello", mls.GetLangOrDefaultLang(null, "en"));
    }

    // Match

    [Fact]
    public void RegexpMatchesOneLanguageValue()
    {
        MLString mls = Parse(Greeting);
        Assert.True(mls.Regexp("en", "^Hel+o$"));
        Assert.False(mls.Regexp("ru", "^Hel+o$"));
        // A missing language gives false even for a pattern that matches anything.
        Assert.False(mls.Regexp("de", ".*"));
    }

    // Set a language

    [Fact]
    public void SetLangSetsOneLanguage()
    {
        MLString mls = Parse(Greeting);
        mls.SetLang(new SqlString("en"), new SqlChars("Hi"));
        Assert.Equal("{%en%}Hi{%ru%}Привет", mls.ToString());
    }

    [Fact]
    public void SetLangOnNullValueFillsEverySystemLanguage()
    {
        MLString mls = new MLString();
        // On a null value, setting a language that is not a system language leaves no de key: the
        // text goes under each system language instead.
        mls.SetLang(new SqlString("de"), new SqlChars("Hi"));
        Assert.Equal("{%en%}Hi{%ru%}Hi", mls.ToString());
        Assert.Equal("{%en%}Hi{%ru%}Hi", MLString.SetNewValue(null, new SqlString("en"), new SqlChars("Hi")).ToString());
    }

    [Fact]
    public void SetLangWithNullTextRemovesThatLanguage()
    {
        MLString mls = Parse(Greeting);
        // Null text removes that key instead of storing an empty value.
        mls.SetLang(new SqlString("en"), SqlChars.Null);
        Assert.Equal("{%ru%}Привет", mls.ToString());
    }

    [Fact]
    public void SetLangWithNullKeyThrows()
    {
        Assert.Throws<ArgumentNullException>(() => Parse(Greeting).SetLang(SqlString.Null, new SqlChars("Hi")));
    }

    [Fact]
    public void SetLangInOneLangModeKeepsLanguagesIdentical()
    {
        WithSettings(type =>
        {
            // dynamic is needed because this MLString comes from another load context, so it
            // cannot be cast to the referenced type.
            dynamic mls = type.GetMethod("Parse").Invoke(null, new object[] { new SqlString(Greeting) });
            mls.SetLang(new SqlString("en"), new SqlChars("Hi"));
            // With OneLangMode on, setting en also sets ru to the same text.
            Assert.Equal("{%en%}Hi{%ru%}Hi", (string)mls.ToString());
            mls.SetLang(new SqlString("en"), SqlChars.Null);
            // Removing one language there removes all of them.
            Assert.Equal(0, (int)mls.Count);
        }, ("DefaultLanguage", "ru"), ("SystemLanguages", "ru,en"), ("OneLangMode", "true"));
    }

    // Concatenate

    [Fact]
    public void ConcatenationUnitesLanguages()
    {
        MLString first = Parse(Greeting);
        MLString second = Parse("{%de%}!{%en%}, world{%ru%}, мир");
        string joined = "{%de%}!{%en%}Hello, world{%ru%}Привет, мир";
        // Keys from both sides are united and each value is appended in order; de appears only in
        // the second value, so it keeps just "!".
        Assert.Equal(joined, (first + second).ToString());
        Assert.Equal(joined, MLString.Add(first, second).ToString());
        Assert.Equal(joined, MLString.Concatenate(first, second).ToString());
        // Adding two nulls stays null.
        Assert.True((MLString.Null + MLString.Null).IsNull);
    }

    // Store and load

    static MLString StoreAndLoad(MLString mls)
    {
        MemoryStream column = new MemoryStream();
        mls.Write(new BinaryWriter(column));
        // The stream is rewound so Read starts at the null flag that Write put first.
        column.Position = 0;
        MLString loaded = new MLString();
        loaded.Read(new BinaryReader(column));
        return loaded;
    }

    [Fact]
    public void WriteAndReadGiveTheValueBack()
    {
        Assert.Equal(Greeting, StoreAndLoad(Parse(Greeting)).ToString());
        // A null value survives the round trip as null.
        Assert.True(StoreAndLoad(MLString.Null).IsNull);
    }

    [Fact]
    public void WriteRejects8000Bytes()
    {
        // One for the null flag, 1 + 2 for each key, 2 + 3994 and 2 + 3995 for the values.
        MLString mls = Parse("{%en%}" + new string('a', 3994) + "{%ru%}" + new string('b', 3995));
        // The parts sum to exactly 8000 bytes, and Write refuses that size.
        Assert.Throws<IndexOutOfRangeException>(() => mls.Write(new BinaryWriter(new MemoryStream())));
    }

    // Compare

    [Fact]
    public void CompareToIgnoresOrderInText()
    {
        // Equal keys and values compare as 0 whatever order the text gave.
        Assert.Equal(0, Parse("{%ru%}Привет{%en%}Hello").CompareTo(Parse(Greeting)));
        Assert.NotEqual(0, Parse("{%ru%}Привет{%en%}Hi").CompareTo(Parse(Greeting)));
        // Comparing with a plain string, not an MLString, throws.
        Assert.Throws<ArgumentException>(() => Parse(Greeting).CompareTo(Greeting));
    }

    // Settings

    [Fact]
    public void SettingsComeFromMetaModel()
    {
        WithSettings(type =>
        {
            Assert.Equal("en", type.GetProperty("DefaultLanguage").GetValue(null));
            Assert.Equal(new[] { "en", "de" }, type.GetProperty("SystemLanguages").GetValue(null));
            // The row's "True" is read as true, as the lowercase "true" is elsewhere.
            Assert.Equal(true, type.GetProperty("OneLangMode").GetValue(null));
        }, ("DefaultLanguage", "en"), ("SystemLanguages", "en,de"), ("OneLangMode", "True"));
        // A connection string set before first use is the one the settings are read over.
        const string ConsoleDatabase = "Data Source=console;Mode=Memory;Cache=Shared";
        using (SqlConnection console = new SqlConnection(ConsoleDatabase))
        {
            // This separate named database gets the script's own rows, whose default language is
            // ru, while the context rows below say en.
            DeployMetaModel(console);
            WithSettings(type =>
            {
                // Setting ConnectionString on the fresh assembly before any setting is read makes
                // the settings come from the console database, so ru is returned.
                type.Assembly.GetType("MLStorage").GetField("ConnectionString").SetValue(null, ConsoleDatabase);
                Assert.Equal("ru", type.GetProperty("DefaultLanguage").GetValue(null));
            }, ("DefaultLanguage", "en"));
        }
    }

    [Fact]
    public void SettingsFallBackWithoutRows()
    {
        WithSettings(type =>
        {
            // With MetaModel empty, the settings fall back to ru, only ru, and false.
            Assert.Equal("ru", type.GetProperty("DefaultLanguage").GetValue(null));
            Assert.Equal(new[] { "ru" }, type.GetProperty("SystemLanguages").GetValue(null));
            Assert.Equal(false, type.GetProperty("OneLangMode").GetValue(null));
        });
    }

    /// <summary>
    /// Gives MetaModel just the given rows and hands the test MLString from src's assembly loaded
    /// afresh, since MLStorage reads MetaModel once per load.
    /// </summary>
    static void WithSettings(Action<Type> test, params (string Name, string Value)[] rows)
    {
        // A separate connection reaches the same shared in-memory database, which still exists
        // because the fixture keeps its connection open.
        using (SqliteConnection database = new SqliteConnection(SqlConnection.ContextDatabase))
        {
            database.Open();
            SqliteCommand command = database.CreateCommand();
            // Old rows are cleared so only the given rows remain.
            command.CommandText = "delete from MetaModel";
            command.ExecuteNonQuery();
            command.CommandText = "insert into MetaModel (Name, Value) values (@name, @value)";
            foreach (var row in rows)
            {
                // The command is reused across rows, so its parameters are cleared each time.
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@name", row.Name);
                command.Parameters.AddWithValue("@value", row.Value);
                command.ExecuteNonQuery();
            }
        }
        // Collectible so that Unload can release the assembly and its static settings.
        AssemblyLoadContext load = new AssemblyLoadContext("settings", isCollectible: true);
        try
        {
            // Loading the same file into the new context gives MLString and MLStorage fresh
            // statics that read MetaModel again.
            test(load.LoadFromAssemblyPath(typeof(MLString).Assembly.Location).GetType("MLString"));
        }
        finally
        {
            // Unloading in finally runs even when an assertion fails.
            load.Unload();
        }
    }

    /// <summary>Opens the connection and runs MetaModel.sql over it.</summary>
    static void DeployMetaModel(SqlConnection connection)
    {
        connection.Open();
        SqlCommand deploy = connection.CreateCommand();
        // MetaModel.sql is read from the test output folder.
        deploy.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MetaModel.sql"));
        deploy.ExecuteNonQuery();
    }

    /// <summary>
    /// Deploys MetaModel into the context database, as on SQL Server before the type is used, and
    /// keeps the database open while the tests run.
    /// </summary>
    public sealed class ContextDatabase : IDisposable
    {
        /// <summary>
        /// Held for the fixture's whole life, since the in-memory context database disappears once
        /// no connection to it is open.
        /// </summary>
        readonly SqlConnection context = new SqlConnection("context connection=true");

        public ContextDatabase()
        {
            DeployMetaModel(context);
            // MLString here reads the deployed settings before any test changes MetaModel.
            _ = (MLStorage.DefaultLanguage, MLStorage.SystemLanguages, MLStorage.OneLangMode);
        }

        public void Dispose()
        {
            // Closing the last open connection discards the context database.
            context.Dispose();
        }
    }
}
