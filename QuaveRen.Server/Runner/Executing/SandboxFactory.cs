/*
 * Creates a restricted AppDomain that runs with the given permission set, while a fixed list of
 * strong-named assemblies plus those in Settings.CustomFullTrustAssemblies get full trust. Names
 * for the server, data model and report engine assemblies reuse the public key and version of
 * assemblies already loaded. Third-party libraries are matched by an embedded public key blob, a
 * name and one exact version. The new domain shares the current domain's application base, name
 * and evidence but reads its own configuration file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner.Executing
{
    internal static class SandboxFactory
    {
        /// <summary>
        /// Public key and version are taken from the loaded server, QuaveRen and data model
        /// assemblies, so the names built from them match only builds signed with that key and of
        /// that version.
        /// </summary>
        private static readonly StrongName ArsSn = typeof(SandboxFactory).Assembly.GetStrongName();
        private static readonly StrongName ArSn = typeof(GrapeCity.QuaveRen.PageReport).Assembly.GetStrongName();
        private static readonly StrongName LancerSn = typeof(DataModel.SemanticModeling.SemanticModelDefinition).Assembly.GetStrongName();
        /// <summary>
        /// QuaveRen assembly names end in this suffix; it must change together with the
        /// referenced QuaveRen version.
        /// </summary>
        private static readonly string ArVersionSuffix = "v12";

        /// <summary>
        /// Each blob is parsed from hex once, during type initialization. Static fields initialize
        /// in textual order, so these must stay above FullTrustAssemblies, which reads them.
        /// </summary>
        private static readonly byte[] SqLitePublicKeyBlob = FromHex("002400000480000094000000060200000024000052534131000400000100010005a288de5687c4e1b621ddff5d844727418956997f475eb829429e411aff3e93f97b70de698b972640925bdd44280df0a25a843266973704137cbb0e7441c1fe7cae4e2440ae91ab8cde3933febcb1ac48dd33b40e13c421d8215c18a4349a436dd499e3c385cc683015f886f6c10bd90115eb2bd61b67750839e3a19941dc9c");
        private static readonly byte[] MySqlPublicKeyBlob = FromHex("0024000004800000940000000602000000240000525341310004000001000100d973bda91f71752c78294126974a41a08643168271f65fc0fb3cd45f658da01fbca75ac74067d18e7afbf1467d7a519ce0248b13719717281bb4ddd4ecd71a580dfe0912dfc3690b1d24c7e1975bf7eed90e4ab14e10501eedf763bff8ac204f955c9c15c2cf4ebf6563d8320b6ea8d1ea3807623141f4b81ae30a6c886b3ee1");
        private static readonly byte[] PostreSqlPublicKeyBlob = FromHex("00240000048000009400000006020000002400005253413100040000010001002B3C590B2A4E3D347E6878DC0FF4D21EB056A50420250C6617044330701D35C98078A5DF97A62D83C9A2DB2D072523A8FC491398254C6B89329B8C1DCEF43A1E7AA16153BCEA2AE9A471145624826F60D7C8E71CD025B554A0177BD935A7809629F0A7AFC778EBB4AD033E1BF512C1A9C6CEEA26B077BC46CAC93800435E77EE");
        private static readonly byte[] MonoSecurityPublicKeyBlob = FromHex("002400000480000094000000060200000024000052534131000400000100010079159977D2D03A8E6BEA7A2E74E8D1AFCC93E8851974952BB480A12C9134474D04062447C37E0E68C080536FCF3C3FBE2FF9C979CE998475E506E8CE82DD5B0F350DC10E93BF2EEECF874B24770C5081DBEA7447FDDAFA277B22DE47D6FFEA449674A4F9FCCF84D15069089380284DBDD35F46CDFF12A1BD78E4EF0065D016DF");
        private static readonly byte[] CTreeAcePublicKeyBlob = FromHex("0024000004800000940000000602000000240000525341310004000001000100d35e0359ab9346649b62a41a844e72c7f9992f8e2f0f0e0dc732fc7e5ebc6a3a7d05871658f3d89b764518a9eeade3d9e5e3506eb751ced83485a2b8d8e83f1549d26415ff604fdb6366290e5d0537f759025a0cebf9bdc9ec1db0b02b166ab00d6544f70061c78be197105695f14b9ca7c140b4dd99f8c78f28362d986890e1");
        private static readonly byte[] ITextSharpPublicKeyBlob = FromHex("00240000048000009400000006020000002400005253413100040000010001008b21ed5b3fc1c11996390981fe22bbe71a39a9e11d3c2cefddd6ee92920fa871f9666ae0fa941af0280d0653df048ae2d93f8c5e2d820dba3c8df9ed468c8be40a6fffeb32aa481a254f0fb9f37aa7c3ec1c0acd2c009746bbdafcb75bcdbcecb7caf1f0f4b6e7d013906ba60b66eb1c8298e4efb052caf6cece4bf1816902cc");

        /// <summary>
        /// A strong name here pairs a public key, an assembly name and a version. An assembly whose
        /// name, key or version differs is not granted full trust and runs under the sandbox
        /// permissions. Entries built from ArsSn, LancerSn and ArSn follow whatever version is
        /// loaded, while the third-party entries are pinned.
        /// </summary>
        private static readonly StrongName[] FullTrustAssemblies = {
			//ARS
            ArsStrongName("Agent"),
            ArsStrongName("Runner"),
            ArsStrongName("Scripting"),
            ArsStrongName("Core"),
            ArsStrongName("Extensibility"),
            ArsStrongName("Remoting"),
            ArsStrongName("ModelDataProvider"),

            ArsStrongName("Runner.dll.Grapecity.Licenses"),
            StrongName(ArsSn, "test-server"),

			//DocumentStore
            StrongName(ArsSn, "TeslaDb.Client"),
            StrongName(ArsSn, "TeslaDb"),

			//Newtonsoft
            StrongName(typeof(Newtonsoft.Json.Linq.JObject)),

			//SqLite
            StrongName(SqLitePublicKeyBlob, "System.Data.SQLite", new Version(1, 0, 110, 0)),
            StrongName(SqLitePublicKeyBlob, "System.Data.SQLite.Linq", new Version(1, 0, 110, 0)),

			//MySql
            StrongName(MySqlPublicKeyBlob, "MySql.Data", new Version(6, 9, 8, 0)),

			//PostgreSql
            StrongName(PostreSqlPublicKeyBlob, "Npgsql", new Version(2, 2, 7, 0)),

            StrongName(MonoSecurityPublicKeyBlob, "Mono.Security", new Version(4, 0, 0, 0)),

			//Ctree
            StrongName(CTreeAcePublicKeyBlob, "Ctree.Data.SqlClient", new Version(10, 1, 0, 0)),

			//Itext
            StrongName(ITextSharpPublicKeyBlob, "itextsharp.net45", new Version(4, 1, 7, 8)),

			//Lancer
            LancerStrongName("RelationalProvider"),
            LancerStrongName("SemanticModeling"),
            LancerStrongName("SemanticProvider"),
            LancerStrongName("DataProviders.ctreeACE"),
            LancerStrongName("DataProviders.MSSQL"),
            LancerStrongName("DataProviders.MySQL"),
            LancerStrongName("DataProviders.OleDB"),
            LancerStrongName("DataProviders.Oracle"),
            LancerStrongName("DataProviders.PostgreSQL"),
            LancerStrongName("DataProviders.SQLite"),

			//AR
            ArStrongName(""),
            ArStrongName("Extensibility"),
            ArStrongName("Diagnostics"),
            ArStrongName("Dashboard"),
            ArStrongName("Export.Html"),
            ArStrongName("Export.Excel"),
            ArStrongName("Export.Image"),
            ArStrongName("Export.Image.Unsafe"),
            ArStrongName("Export.Pdf"),
            ArStrongName("Export.Word"),
            ArStrongName("Export.Xml"),
            ArStrongName("Export.Document"),
            ArStrongName("Document"),
            ArStrongName("OracleClient"),
            ArStrongName("Export.Rdf"),
            ArStrongName("Viewer.Win")

        };

        /// <summary>
        /// Friendly name given to every domain CreateSandbox makes. AppDomain friendly names need
        /// not be unique, so it does not tell the sandboxes apart.
        /// </summary>
        private const string SandboxDomainName = "ARS Sandbox";

        /// <summary>
        /// Each call creates and returns a new domain; nothing is cached here. The full-trust list
        /// is rebuilt on each call, so changes to Settings.CustomFullTrustAssemblies apply to
        /// sandboxes created later.
        /// </summary>
        public static AppDomain CreateSandbox<TExecutor>(FileInfo configFile, PermissionSet permissions) where TExecutor : Executor
		{
			var current = AppDomain.CurrentDomain;
			var setup = current.SetupInformation;
			// Reusing the application base makes the sandbox probe for assemblies in the same
			// folder as the current domain; only the configuration file differs.
			var evidence = current.Evidence;
			var appDomainSetup = new AppDomainSetup
			{
				ApplicationBase = setup.ApplicationBase,
				ApplicationName = setup.ApplicationName,
				ConfigurationFile = configFile.FullName
			};

			// Concat puts the fixed list first, and any entry that appears in both lists is passed
			// on twice.
			return AppDomain.CreateDomain(SandboxDomainName, evidence, appDomainSetup, permissions, FullTrustAssemblies.Concat(Settings.CustomFullTrustAssemblies).ToArray());
		}

        /// <summary>
        /// Prefixes the short name with "QuaveRen.Server." and signs it like this assembly; for
        /// example, "Runner" becomes "QuaveRen.Server.Runner".
        /// </summary>
        private static StrongName ArsStrongName(string assemblyShortName)
        {
            return StrongName(ArsSn, "QuaveRen.Server." + assemblyShortName);
        }

	    /// <summary>
	    /// Same pattern with the "QuaveRen.DataModel." prefix and the data model assembly's key and
	    /// version.
	    /// </summary>
	    private static StrongName LancerStrongName(string assemblyShortName)
	    {
	        return StrongName(LancerSn, "QuaveRen.DataModel." + assemblyShortName);
	    }

        private static StrongName ArStrongName(string assemblyShortName)
        {
            // An empty name yields the main assembly, "GrapeCity.QuaveRen.v12"; "Export.Pdf"
            // yields "GrapeCity.QuaveRen.Export.Pdf.v12".
            var result = string.IsNullOrEmpty(assemblyShortName) ?
                ArVersionSuffix :
                assemblyShortName + "." + ArVersionSuffix;

            return StrongName(ArSn, "GrapeCity.QuaveRen." + result);
        }

        /// <summary>
        /// Copies the key and version from an existing name and swaps in another assembly name,
        /// which is how sibling assemblies signed with the same key are listed.
        /// </summary>
        private static StrongName StrongName(StrongName sn, string assemblyName)
        {
            return new StrongName(sn.PublicKey, assemblyName, sn.Version);
        }

        /// <summary>
        /// Takes the whole strong name of the assembly that defines the type, as used for the JSON
        /// library entry.
        /// </summary>
        private static StrongName StrongName(Type type)
        {
            var sn = type.Assembly.GetStrongName();
            return new StrongName(sn.PublicKey, sn.Name, sn.Version);
        }

        /// <summary>
        /// Pins a third-party assembly to one exact version under an embedded key.
        /// </summary>
        private static StrongName StrongName(byte[] publicKey, string assemblyName, Version version)
        {
            return new StrongName(new StrongNamePublicKeyBlob(publicKey), assemblyName, version);
        }

        /// <summary>
        /// Used only by the static blob fields, so it runs once per blob during type
        /// initialization.
        /// </summary>
        private static byte[] FromHex(string hex)
        {
            return hex.ParseHex();
        }
    }
}
