/*
 * Provides the game's mod entry point. The constructor stores the manifest, ties a JSON config to
 * this instance and loads translations from the mod's root directory. Of the later hooks, only
 * RegisterDependencies does real work: it registers this assembly's [GlobalDependency] classes,
 * which is how the analyzer tool and its window get built. The other hooks only log their step or
 * stay empty.
 */
using System;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace ZoneAnalyzer {
    public sealed class ZoneAnalyzerMod : IMod, IDisposable {

        public ModManifest Manifest { get; }
        public bool IsUiOnly => true;
        public Option<IConfig> ModConfig => Option<IConfig>.None;
        public ModJsonConfig JsonConfig { get; }

        public ZoneAnalyzerMod(ModManifest manifest) {
            Manifest = manifest;
            JsonConfig = new ModJsonConfig(this);
            // Translations load here, before dependency registration, so Translations.ToolName is
            // ready when the tool's constructor adds its toolbar button.
            Translations.Load(manifest.RootDirectoryPath);
            Log.Info("[ZoneAnalyzer] 1/4 - constructeur appele, le mod est instancie.");
        }

        public void RegisterPrototypes(ProtoRegistrator registrator) {
            Log.Info("[ZoneAnalyzer] 2/4 - RegisterPrototypes (aucun contenu a enregistrer).");
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) {
            Log.Info("[ZoneAnalyzer] 3/4 - RegisterDependencies : enregistrement des classes [GlobalDependency].");
            // The filter accepts every type, so each class marked [GlobalDependency] in this
            // assembly is registered.
            depBuilder.RegisterAllGlobalDependencies(typeof(ZoneAnalyzerMod).Assembly, _ => true);
        }

        public void EarlyInit(DependencyResolver resolver) { }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) {
            Log.Info($"[ZoneAnalyzer] 4/4 - Initialize (partie chargee depuis une sauvegarde : {gameWasLoaded}).");
        }

        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) { }
        public void Dispose() { }
    }
}
