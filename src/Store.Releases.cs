/*
 * Registers the store's paid product releases and sets up shared static paths. Each release builds
 * two maps from install-relative paths to expected 64-character hex digests, one for application
 * files and one for plug-in bundle files, and wraps them in a PaidWindowsPackage. That package is
 * paired with a PaidNativeActivation that names a helper executable and its digest, and the
 * resulting PaidProfile goes into the caller's dictionary under the product slug. One product also
 * builds its prior release's package and activation, so renewal covers both. Small nested types
 * carry catalog, challenge, asset and capability data, and the static constructor fills the slug
 * and program tables and base directories.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using static ControlledDelivery;
sealed partial class Store:Window{
    /// <summary>
    /// Adds one profile under "jazz-loop". Dictionary.Add throws ArgumentException if that key is
    /// already present, so this may run only once per dictionary.
    /// </summary>
    static void RegisterReleaseJazz(Dictionary<string,PaidProfile> profiles){
        // Keys use forward slashes and are relative to the install root. The PCM resource appears
        // here and again in the plug-in map with the same digest, so both copies must stay
        // byte-identical.
        var app=new Dictionary<string,string>{
            {"MIREVIA/JAZZ LOOP/JazzLoop.exe","5087b339c830f89ed46edced9e821981f4b7e5c8331bddae0c7702a260d35c02"},
            {"MIREVIA/JAZZ LOOP/Resources/jazz-native-pcm.bin","4fdf87d4592186145377b5a65818220b26aad74b2c71278cfaac5be6a4f50bae"},
            {"MIREVIA/JAZZ LOOP/Docs/EULA.txt","b8684746d021bf5b38a2f3f7e43ee40a8aa6f64fec7cfc93f96b66ee1d3c4610"},
            {"MIREVIA/JAZZ LOOP/Docs/Privacy.txt","015876176b75b88d5b9f19e5af79a6ddec6287bdd31667e677561905aed40891"},
            {"MIREVIA/JAZZ LOOP/Docs/THIRD-PARTY-NOTICES.txt","d3f727584af27de2eb2fc7d4c2d9967fac3d303a164439936d65ff521e2b9ca0"},
            {"MIREVIA/JAZZ LOOP/Docs/EULA.zh-CN.txt","7d6a45ddbfe9da0f6ac6696fdddb9402d93c05c2287b5884003d339e54a4eea3"},
            {"MIREVIA/JAZZ LOOP/Docs/Privacy.zh-CN.txt","b627fc8f9ea12777c54603ceac7674a2cc08ec24037cf415642bb533eee71fa6"},
            {"MIREVIA/JAZZ LOOP/Docs/QuickStart.txt","a1a6b96154f86754ee64fc4b6b95a1a61965a5a16377be27f5adb14a80e8669f"},
            {"MIREVIA/JAZZ LOOP/Docs/QuickStart.zh-CN.txt","02457ac7d969c505fe2ad6544aa2b3fb7c43f6604b5c2031b9d607e62a3d3498"},
            {"MIREVIA/JAZZ LOOP/Docs/Windows-Publisher-Disclosure.txt","fa095251d5fdf50fc1912276f796473586dac827b09e48c5fb9d030143a02dce"},
            {"MIREVIA/JAZZ LOOP/Docs/Licenses/VIRTUOSITY-CC0-LICENSE.txt","a2010f343487d3f7618affe54f789f5487602331c0a8d03f49e9a7c547cf0499"},
            {"MIREVIA/JAZZ LOOP/Docs/Licenses/RUSTY-CC0-LICENSE.txt","f4e7f373b9b996950337e8d41a4a2939c2d90b7725e9baf3d5084a22717ad328"},
            {"MIREVIA/JAZZ LOOP/Docs/Licenses/GOGODZE-CC0-LICENSE.txt","f4e7f373b9b996950337e8d41a4a2939c2d90b7725e9baf3d5084a22717ad328"},
            {"MIREVIA/JAZZ LOOP/Docs/Licenses/VST3-SDK-LICENSE.txt","e86d79e19e4a33ebc442d2e0d083887dfc75a2a8de9fe17eeddedb84810ad74e"},
            {"MIREVIA/JAZZ LOOP/Docs/Licenses/JSON-LICENSE.txt","46a65cffd1ea955132d95a8dd921640714a8d6b537d2e4e482d31145ae95b603"},
            {"MIREVIA/JAZZ LOOP/Docs/Licenses/BLINK-DYNAMICS-LICENSE.txt","3ac0e80b7a5b999e6973c5013c490dd067bad6556c42f875e007b98360458022"},
            {"MIREVIA/JAZZ LOOP/Docs/Licenses/NSIS-LICENSE.txt","388357c1215ff403c5ebde3a5ecd273e68f8b79a579996775245d1ee65442aba"},
            {"MIREVIA/JAZZ LOOP/JazzLoopHubStatus.exe","5c30bacbf1c15b0411dacfceb95607bb7e822cc9840d2c374454a0d22fa564f8"}};
        // Plug-in bundle files. The binary's digest here must match the "vst3" inventory entry
        // passed to the activation below.
        var plugins=new Dictionary<string,string>{
            {"MIREVIA/JazzLoopVST3.vst3/Contents/x86_64-win/JazzLoopVST3.vst3","735f9830a10081f6ede9dfa897bd4f2c1cd8926ae3fa05789be162bf9ce7761d"},
            {"MIREVIA/JazzLoopVST3.vst3/Contents/Resources/jazz-native-pcm.bin","4fdf87d4592186145377b5a65818220b26aad74b2c71278cfaac5be6a4f50bae"},
            {"MIREVIA/JazzLoopVST3.vst3/Contents/Resources/moduleinfo.json","30c055fe6e47d604eb27ca2ae97d1628f17962053174114f971106bc7310d78b"},
            {"MIREVIA/JazzLoopVST3.vst3/PlugIn.ico","1dda09aceb9fa930a3894cce4ad57edd8fa48ce58157c97ba5f971d2d4e79821"},
            {"MIREVIA/JazzLoopVST3.vst3/desktop.ini","3f3d19c85c40231d4dec0c6526b77d8325031eb7d52fcf141d68feaa3a88547f"}};
        // Arguments are slug, release string, manifest digest, application map, plug-in map and
        // null. The "-b10" suffix matches the build number 10 given to the activation.
        var package=new PaidWindowsPackage("jazz-loop","1.0.0-b10","8dc30a162eb24a3fabd33c0f96ed9c85a01fcff45fd0967c83802a05a98f327d",app,plugins,null);
        // The helper is looked up next to the running store (AppDomain BaseDirectory), not in the
        // install tree. Its "standalone" and "vst3" inventory digests equal the JazzLoop.exe and
        // plug-in binary digests in the maps above.
        var native=new PaidNativeActivation("jazz-loop",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"JazzLoopHubNative.exe"),"57eec310b57b20cd92dd3928424bf2a2130fc13a9ff67ca2ee924b5c96f30870",10,"jazz-loop-v1-7fbbb892aedeb10e",
            new Dictionary<string,string>{{"standalone","5087b339c830f89ed46edced9e821981f4b7e5c8331bddae0c7702a260d35c02"},{"vst3","735f9830a10081f6ede9dfa897bd4f2c1cd8926ae3fa05789be162bf9ce7761d"}},
            "d2e7acc031d2a2a58e30eacd260be855f4de5613bdf8ae20746e9f698d2db1bc",null,null,null);
        // No publisher is passed, so PaidProfile falls back to ProductionPublisher.Verifier().
        // Account-based renewal comes from JazzRenewal, built around the same activation object
        // whose Activate and RenewIfDue are bound here.
        profiles.Add("jazz-loop",new PaidProfile(package,native.Activate,native.RenewIfDue,null,JazzRenewal(native),"current"));
    }
    /// <summary>
    /// Registers under "tabla-loop". Unlike the other products, the activation helper here is
    /// itself one of the installed files.
    /// </summary>
    static void RegisterReleaseTabla(Dictionary<string,PaidProfile> profiles){
        // TablaLoopHubNative.exe is listed with the same digest that the activation below expects.
        // The status executable also appears in the plug-in map with an identical digest.
        var app=new Dictionary<string,string>{
            {"MIREVIA/Tabla Loop/TablaLoop.exe","06b416a038448f6fdeb8c326f55b97e94ab942d6cdf8b01aa690d15119021b73"},
            {"MIREVIA/Tabla Loop/TablaLoopHubStatus.exe","6732d896231ca9e4f3463a7dd8a4fd09cebd3be93d6b400ac8cfcba8154f371b"},
            {"MIREVIA/Tabla Loop/Resources/tabla-artwork.png","ef7404423750a616fd5cf266bb873de7c97ba27b6b5e8ae7db1d8c0fe7e657f4"},
            {"MIREVIA/Tabla Loop/Resources/tabla-pcm.bin","1e57437c1ebec7725d06cf6c5ce04fc5948f466743e023bf4b43c48b337fbe9d"},
            {"MIREVIA/Tabla Loop/TablaLoopHubNative.exe","6f41b6b79894b47071951e490b8d4b183dfc1ec8b7b38b610bec63669526abb5"},
            {"MIREVIA/Tabla Loop/Docs/Tabla-Loop-EULA-en.txt","b294c0982c18e037df7f53f6b18634da7388291b7f6c16de8867f42025a376da"},
            {"MIREVIA/Tabla Loop/Docs/Tabla-Loop-Privacy-en.txt","ef8aa77ca3c78e7dee9a98332dd41d71ac7d5ec4a22a0c70bb8276c05d9f0f54"},
            {"MIREVIA/Tabla Loop/Docs/Tabla-Loop-EULA-zh-CN.txt","f6fbbb6ddafa67c1ef4d0b3b5ddb384da8e5ef6d5a0b74b6d692ed04f8b8d7f9"},
            {"MIREVIA/Tabla Loop/Docs/Tabla-Loop-Privacy-zh-CN.txt","930fc2fb6128563018f8726948005a02e9ce42c6d8f2cca45e5f4e3df33d2f34"},
            {"MIREVIA/Tabla Loop/Docs/Legacy/Tabla-Loop-EULA-en.txt","26d9f70905e9d68a773fd43116905f371bc34b428beec746f949349d88a362ff"},
            {"MIREVIA/Tabla Loop/Docs/Legacy/Tabla-Loop-EULA-zh-CN.txt","206f4efd1f3818d7fbf9e0b810f13ae005492ea894eb0bc00bc207556d77c297"},
            {"MIREVIA/Tabla Loop/Docs/Legacy/Tabla-Loop-Privacy-en.txt","42854f7efe27fb0869c64a392453c6691f6e89d38a4e2dbd0a2d13ec412f688b"},
            {"MIREVIA/Tabla Loop/Docs/Legacy/Tabla-Loop-Privacy-zh-CN.txt","0736a0035781838dbb290d2d42fecf1a85b95b1f3d9ff4ff948e6fb0e74c98df"},
            {"MIREVIA/Tabla Loop/Docs/Quick Start.txt","a5e03b2245f873fa3c0d79ee4b950065b20625697e5886aee1152372338ba49c"},
            {"MIREVIA/Tabla Loop/Docs/Quick Start-zh-CN.txt","550d90d58363fa87e3423b89ca1804478e9a87dd52ebd0981fb9944b609cae41"},
            {"MIREVIA/Tabla Loop/Docs/Third-Party Notices.txt","6c713f88af2972a116caf48219872d525a46564d1e14dfe5b4acfb6fbc55ade4"}};
        var plugins=new Dictionary<string,string>{
            {"MIREVIA/TablaLoopVST3.vst3/Contents/Resources/moduleinfo.json","b9c0e88e41169391130d3387d9793334188ae1881f07dcf6d8acf6f6811f626a"},
            {"MIREVIA/TablaLoopVST3.vst3/Contents/Resources/tabla-artwork.png","ef7404423750a616fd5cf266bb873de7c97ba27b6b5e8ae7db1d8c0fe7e657f4"},
            {"MIREVIA/TablaLoopVST3.vst3/Contents/Resources/tabla-pcm.bin","1e57437c1ebec7725d06cf6c5ce04fc5948f466743e023bf4b43c48b337fbe9d"},
            {"MIREVIA/TablaLoopVST3.vst3/Contents/x86_64-win/TablaLoopVST3.vst3","cbc9c6c720ca038a78015263a04980b17c1de3cc3fb051b76a435302bafcf753"},
            {"MIREVIA/TablaLoopVST3.vst3/PlugIn.ico","333f73500077bbd529d889f36c90a8044192b0b17e4baccd8f00951803be3f9e"},
            {"MIREVIA/TablaLoopVST3.vst3/desktop.ini","3f3d19c85c40231d4dec0c6526b77d8325031eb7d52fcf141d68feaa3a88547f"},
            {"MIREVIA/TablaLoopVST3.vst3/Contents/x86_64-win/TablaLoopHubStatus.exe","6732d896231ca9e4f3463a7dd8a4fd09cebd3be93d6b400ac8cfcba8154f371b"}};
        // The "-b5" suffix matches the build number 5 given to the activation.
        var package=new PaidWindowsPackage("tabla-loop","1.0.1-b5","887fced5482e05e97bfff59a7787de39efee944021fc21a5c76a5b7e838fcbf5",app,plugins,null);
        // ProgramW6432 yields the 64-bit Program Files folder even when this process runs as
        // 32-bit. The SpecialFolder lookup is used only when that variable is absent.
        string programFiles=Environment.GetEnvironmentVariable("ProgramW6432")??Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Because the helper path points into the installed product folder, activation can only
        // find it after the package has put TablaLoopHubNative.exe there. The inventory digests
        // equal TablaLoop.exe and the plug-in binary above.
        var native=new PaidNativeActivation("tabla-loop",Path.Combine(programFiles,"MIREVIA\\Tabla Loop\\TablaLoopHubNative.exe"),"6f41b6b79894b47071951e490b8d4b183dfc1ec8b7b38b610bec63669526abb5",5,"tabla-loop-v1-847c71eacac30ae7",
            new Dictionary<string,string>{{"standalone","06b416a038448f6fdeb8c326f55b97e94ab942d6cdf8b01aa690d15119021b73"},{"vst3","cbc9c6c720ca038a78015263a04980b17c1de3cc3fb051b76a435302bafcf753"}},
            "b6a34a134ce1bee998749acd906444dd6b0739480cfcceec4594921ac7436a3e",null,null,null);
        profiles.Add("tabla-loop",new PaidProfile(package,native.Activate,native.RenewIfDue,null,TablaRenewal(native),"current"));
    }
    /// <summary>
    /// Shared builder for the multi-release product. It builds the current package and activation,
    /// attaches the prior release's package and activation, and adds a legacy activation path.
    /// legacyHelperHash defaults to null when a caller omits it.
    /// </summary>
    static void RegisterBitpopRelease(Dictionary<string,PaidProfile> profiles,string version,int build,string manifest,string brokerHash,string inventoryDigest,Dictionary<string,string> app,Dictionary<string,string> plugins,Dictionary<string,string> inventory,string legacyHelperHash=null){
        // Invariant culture keeps the build digits free of locale formatting, e.g. version "1.0.0"
        // with build 13 gives "1.0.0-b13".
        string release=version+"-b"+build.ToString(CultureInfo.InvariantCulture);
        var package=new PaidWindowsPackage("mirevia-8bit",release,manifest,app,plugins,null);
        // After the inventory, this passes the current manifest digest and then the digest that
        // PreviousBitpopPackage uses as its own manifest, tying the current activation to that
        // predecessor.
        var native=new PaidNativeActivation("mirevia-8bit",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BitpopHubNative.exe"),brokerHash,build,BitpopKeyId,inventory,inventoryDigest,null,manifest,"bddbbbcbb621edd468f30a2ca34993e897b981b7c7486e3b4f8a4a6a58c21f08");
        var previous=PreviousBitpopNative();
        package.PreviousInstalledRelease=PreviousBitpopPackage();
        Action<string> renew=PackageRenewal(package,native,previous,manifest);
        // Renewal runs the current activation first and then the previous one. If the first call
        // throws, the second does not run. The release selector is the slug joined to the release
        // string with a hyphen, rather than "current".
        var profile=new PaidProfile(package,native.Activate,delegate{native.RenewIfDue();previous.RenewIfDue();},null,renew,"mirevia-8bit-"+release);
        // The legacy helper also sits beside the running store and receives the optional
        // legacyHelperHash, the release string and the current manifest.
        var legacy=new LegacyBitpopActivation(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BitpopLegacyHub.exe"),legacyHelperHash,release,manifest,true);
        // ActivateOriginalPermanent is the only PaidProfile field assigned after construction,
        // which is why it is not readonly.
        profile.ActivateOriginalPermanent=legacy.Activate;
        profiles.Add("mirevia-8bit",profile);
    }
    /// <summary>
    /// Supplies the current release's file maps and digests to RegisterBitpopRelease.
    /// </summary>
    static void RegisterReleaseBitpop(Dictionary<string,PaidProfile> profiles){
        // Differs from the prior release's map only in the Mirevia8BitApp.exe digest. The setup
        // tool and docs keep identical digests.
        var app=new Dictionary<string,string>{
            {"MIREVIA/BITPOP/Mirevia8BitApp.exe","aba95294e596e13993c376581e702c19b8149581e79abe952ab78075f43bc75e"},
            {"MIREVIA/BITPOP/BitpopMachineSetup.exe","0f4a32663c6e43505438fda6b0031e3fdc7835172fc097da26f09991b27e4f0b"},
            {"MIREVIA/BITPOP/docs/THIRD-PARTY-NOTICES.txt","fe31d78da17b09110312413f58ad00a38420e6ce5760adf9240594e672c6f3ec"},
            {"MIREVIA/BITPOP/docs/EULA.en.txt","0fa21f1f6244ff296bb4d137ff065efde99a0313870414df45d0c4dcd542bb0a"},
            {"MIREVIA/BITPOP/docs/EULA.zh-CN.txt","da972244ae8e08aeec078de713bc8e97c65a9975710dfe3ebb7e49c739f2e69c"},
            {"MIREVIA/BITPOP/docs/PRIVACY.en.txt","c264c0a4833256b2dcad3fcb569f02f8770d22e3c859c29a48ddf48ede1dc5b2"},
            {"MIREVIA/BITPOP/docs/PRIVACY.zh-CN.txt","e43cc8078044b7269c79b97f3d9199882c97362aca85aaccbff8bbb39c01a67d"},
            {"MIREVIA/BITPOP/docs/NSIS-COPYING.txt","388357c1215ff403c5ebde3a5ecd273e68f8b79a579996775245d1ee65442aba"}};
        // The binary and moduleinfo.json digests differ from the prior release. The icon and
        // desktop.ini are unchanged.
        var plugins=new Dictionary<string,string>{
            {"MIREVIA/Mirevia8BitVST3.vst3/Contents/x86_64-win/Mirevia8BitVST3.vst3","7b51245a6716749ebe4f9ad98ccac6eb9d7f282d330b9d9b694ffca40a09aded"},
            {"MIREVIA/Mirevia8BitVST3.vst3/Contents/Resources/moduleinfo.json","bd749da2d7d9b004fe82d08cc5c05c152c1053b7ccccc3fce1e84d4f406c4aeb"},
            {"MIREVIA/Mirevia8BitVST3.vst3/PlugIn.ico","1dda09aceb9fa930a3894cce4ad57edd8fa48ce58157c97ba5f971d2d4e79821"},
            {"MIREVIA/Mirevia8BitVST3.vst3/desktop.ini","3f3d19c85c40231d4dec0c6526b77d8325031eb7d52fcf141d68feaa3a88547f"}};
        // The vst3 and standalone hashes must equal the plug-in binary and Mirevia8BitApp.exe
        // hashes in the maps above.
        var inventory=new Dictionary<string,string>{{"vst3","7b51245a6716749ebe4f9ad98ccac6eb9d7f282d330b9d9b694ffca40a09aded"},{"standalone","aba95294e596e13993c376581e702c19b8149581e79abe952ab78075f43bc75e"}};
        // Version "1.0.0" and build 13 form release "1.0.0-b13". The positional order is manifest,
        // broker hash and then inventory digest, so swapping two of these strings would compile
        // but break verification.
        RegisterBitpopRelease(profiles,"1.0.0",13,"c09b8e006556f5fd678249a4bc09868a868d93a9b03945a279fc29c3971fc47e","008805b556eb0fa9a6ff3baf72c6e8ae4f4af10f128374537a8f4cfc6414a03d","f4c4f9c114719076d9f77fc00f516dd07315183dd02c5a3d93d7846ee16f341f",app,plugins,inventory,"624e7d8e4c1348f6945d7f58198a2339d1dbb1ad451f2a996f0ae5602d2ded62");
    }
    /// <summary>
    /// Describes the prior install (release "0.1.0-b12"). Its manifest digest is the one the
    /// current activation and PreviousBitpopNative both reference.
    /// </summary>
    static PaidWindowsPackage PreviousBitpopPackage(){
        var app=new Dictionary<string,string>{
            {"MIREVIA/BITPOP/Mirevia8BitApp.exe","f0fa671e41dcfc3e54ab6198aa6b2dd2ac88bc141a0a92470b7dfdc65f6031ac"},
            {"MIREVIA/BITPOP/BitpopMachineSetup.exe","0f4a32663c6e43505438fda6b0031e3fdc7835172fc097da26f09991b27e4f0b"},
            {"MIREVIA/BITPOP/docs/THIRD-PARTY-NOTICES.txt","fe31d78da17b09110312413f58ad00a38420e6ce5760adf9240594e672c6f3ec"},
            {"MIREVIA/BITPOP/docs/EULA.en.txt","0fa21f1f6244ff296bb4d137ff065efde99a0313870414df45d0c4dcd542bb0a"},
            {"MIREVIA/BITPOP/docs/EULA.zh-CN.txt","da972244ae8e08aeec078de713bc8e97c65a9975710dfe3ebb7e49c739f2e69c"},
            {"MIREVIA/BITPOP/docs/PRIVACY.en.txt","c264c0a4833256b2dcad3fcb569f02f8770d22e3c859c29a48ddf48ede1dc5b2"},
            {"MIREVIA/BITPOP/docs/PRIVACY.zh-CN.txt","e43cc8078044b7269c79b97f3d9199882c97362aca85aaccbff8bbb39c01a67d"},
            {"MIREVIA/BITPOP/docs/NSIS-COPYING.txt","388357c1215ff403c5ebde3a5ecd273e68f8b79a579996775245d1ee65442aba"}};
        var plugins=new Dictionary<string,string>{
            {"MIREVIA/Mirevia8BitVST3.vst3/Contents/x86_64-win/Mirevia8BitVST3.vst3","7d30ed550b3d0e1c13f5ff93cb4c8423c579042b84e1d57ff1e918029e4e8d4c"},
            {"MIREVIA/Mirevia8BitVST3.vst3/Contents/Resources/moduleinfo.json","268cf0719944aae9e8be92b2732b89fa7f6c383b08ea0ba9be0c9a468e8c8853"},
            {"MIREVIA/Mirevia8BitVST3.vst3/PlugIn.ico","1dda09aceb9fa930a3894cce4ad57edd8fa48ce58157c97ba5f971d2d4e79821"},
            {"MIREVIA/Mirevia8BitVST3.vst3/desktop.ini","3f3d19c85c40231d4dec0c6526b77d8325031eb7d52fcf141d68feaa3a88547f"}};
        // The manifest digest must stay equal to the one passed in RegisterBitpopRelease and
        // PreviousBitpopNative.
        return new PaidWindowsPackage("mirevia-8bit","0.1.0-b12","bddbbbcbb621edd468f30a2ca34993e897b981b7c7486e3b4f8a4a6a58c21f08",app,plugins,null);
    }
    /// <summary>
    /// Activation for the prior release, with build 12 matching "-b12". It uses a separate helper
    /// file beside the store and the same key id as the current release. Its inventory digests
    /// equal the prior application and plug-in binaries in PreviousBitpopPackage.
    /// </summary>
    static PaidNativeActivation PreviousBitpopNative(){
        return new PaidNativeActivation("mirevia-8bit",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BitpopHubNativeB12.exe"),"cfa0fac1282d95cc0d70b018b8aecc2b06d5056c335c275e7ac7d081ed33ecd4",12,BitpopKeyId,
            new Dictionary<string,string>{{"vst3","7d30ed550b3d0e1c13f5ff93cb4c8423c579042b84e1d57ff1e918029e4e8d4c"},{"standalone","f0fa671e41dcfc3e54ab6198aa6b2dd2ac88bc141a0a92470b7dfdc65f6031ac"}},
            "d5af3c6c99ad134762cf0572527fbc8ab9c5fbc701e3e523c6c4dfa00cf657fd",null,"bddbbbcbb621edd468f30a2ca34993e897b981b7c7486e3b4f8a4a6a58c21f08",null);
    }
    /// <summary>
    /// Awaits the catalog refresh, so the click handler yields to the UI thread while the refresh
    /// runs.
    /// </summary>
    async void RefreshClicked(object s,RoutedEventArgs e){await RefreshStoreCatalog();}
    void OnStoreCatalogClosed(object s,EventArgs e){storeCatalogClosed=true;}
    /// <summary>
    /// Clears the library flag before switching to the account view.
    /// </summary>
    void ShowAccount(){library=false;Account(0);}
    string LoadStoreCatalog(){return storeCatalog.Load();}
    /// <summary>
    /// Renews using the second entry of operatorPaths.
    /// </summary>
    bool RenewOperator(){return RenewTokyo(operatorPaths[1]);}
    static Store(){
        // Slugs and Programs are parallel arrays: Programs[i] is the main executable for Slugs[i],
        // so reordering one requires reordering the other. The Bitpop entry is "bitpop" here but
        // "mirevia-8bit" in its paid profile.
        Slugs=new[]{"tokyo-1989","jelly-loop","jazz-loop","tabla-loop","sax-studio","china-studio","bitpop","wonderbox"};
        Programs=new[]{
            "MIREVIA\\TOKYO 1989\\TOKYO 1989.exe",
            "MIREVIA\\Jelly Loop\\Jelly Loop.exe",
            "MIREVIA\\JAZZ LOOP\\JazzLoop.exe",
            "MIREVIA\\Tabla Loop\\TablaLoop.exe",
            "MIREVIA\\SAX STUDIO\\MIREVIA SAX STUDIO.exe",
            "MIREVIA\\CHINA STUDIO\\MIREVIA CHINA STUDIO.exe",
            "MIREVIA\\BITPOP\\Mirevia8BitApp.exe",
            "MIREVIA\\WONDERBOX\\WONDERBOX_NoASIO.exe"};
        // The trailing slash matters: resolving a relative Uri against this base appends to the
        // account path, whereas without the slash the last segment would be replaced.
        accountBase=new Uri("https://mirevia.com/hub/account/");
        // Same 64-bit-first Program Files lookup as in RegisterReleaseTabla, with the
        // CommonProgramW6432 variable used the same way for the shared folder below.
        ProgramDir=Environment.GetEnvironmentVariable("ProgramW6432")??Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        CommonDir=Environment.GetEnvironmentVariable("CommonProgramW6432")??Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
    }
    /// <summary>
    /// Immutable catalog entry. All three strings are fixed at construction.
    /// </summary>
    sealed class Product{
        internal readonly string Id;
        internal readonly string Name;
        internal readonly string Category;
        internal Product(string id,string name,string category){Id=id;Name=name;Category=category;}
    }
    /// <summary>
    /// Public get/set properties let it be filled member by member. The int fields take whatever
    /// numeric values the data supplies, with units not defined here.
    /// </summary>
    public sealed class Challenge{
        public string challengeId{get;set;}
        public int expiresIn{get;set;}
        public int retryAfter{get;set;}
    }
    public sealed class Assets{
        public string[] products{get;set;}
        public string library{get;set;}
        public string[] hubLegacyInstallProducts{get;set;}
        public string[] hubPaidProducts{get;set;}
    }
    /// <summary>
    /// Everything the store needs for one paid product: its file package, publisher verification,
    /// install, activation and renewal delegates, and the selector string naming which release to
    /// use.
    /// </summary>
    internal sealed class PaidProfile{
        internal readonly VerifyPublisher Verify;
        internal readonly Action<string,Release> Install;
        internal readonly Action<string,Release> ActivateAndReadBack;
        internal readonly Action Renew;
        internal readonly Action<string> RenewWithAccount;
        /// <summary>
        /// Stays null unless a registration assigns it after construction, as RegisterBitpopRelease
        /// does. Callers must check it before invoking.
        /// </summary>
        internal Action<string,Release> ActivateOriginalPermanent;
        internal readonly PaidWindowsPackage Package;
        internal readonly string ReleaseSelector;
        /// <summary>
        /// Only package and activate are required. renew and renewWithAccount may be null, and a
        /// null publisher selects ProductionPublisher.Verifier().
        /// </summary>
        internal PaidProfile(PaidWindowsPackage package,Action<string,Release> activate,Action renew,VerifyPublisher publisher=null,Action<string> renewWithAccount=null,string releaseSelector="current"){
            // Binds EnsureInstalled on the given package instance, so Install always acts on the
            // same package stored in Package.
            Action<string,Release> install=package.EnsureInstalled;
            // A null activate delegate is rejected here with ArgumentException, before any field
            // is assigned.
            if(install==null||activate==null)throw new ArgumentException("Incomplete paid profile");
            Package=package;
            Verify=publisher??ProductionPublisher.Verifier();
            Install=install;
            ActivateAndReadBack=activate;
            Renew=renew;
            RenewWithAccount=renewWithAccount;
            ReleaseSelector=releaseSelector;
        }
    }
    /// <summary>
    /// Single-property carrier whose property name is kept in lowercase like the other data types
    /// here.
    /// </summary>
    public sealed class DeviceCapability{
        public string capability{get;set;}
    }
}
