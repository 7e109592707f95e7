/*
 * Runs the plugin inside the game. Awake binds the display settings and builds the reflection
 * bridge, the ranking engine and the panel, and turns the component off if building them throws.
 * Update drives the engine once per frame with the real-time clock. OnGUI toggles the panel and
 * draws it only when there is a network session and a local player, and not on a dedicated server.
 * OnDestroy closes the engine. Exceptions from Update and OnGUI go through one shared throttle, so
 * a failure that repeats every frame is logged at most once every 15 seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace CyvaNia.CharacterLevel
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class CharacterLevelPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cyvania.characterlevel";
        public const string PluginName = "Character Level by CyvaNia";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// These three are created together in Awake. Update and OnGUI check _engine as the marker
        /// that startup got past the reflection bridge.
        /// </summary>
        GameApi _api;
        RankingEngine _engine;
        RankingPanel _panel;
        ConfigEntry<bool> _visible;
        ConfigEntry<KeyCode> _toggleKey;
        ConfigEntry<float> _scale;
        ConfigEntry<float> _width;
        ConfigEntry<float> _top;
        ConfigEntry<float> _margin;
        ConfigEntry<int> _rows;
        ConfigEntry<float> _backgroundOpacity;
        /// <summary>
        /// Real-time moment before which new errors are dropped. It starts at 0, so the first error
        /// is logged.
        /// </summary>
        float _nextError;

        void Awake()
        {
            // Settings are bound before the try block, so they exist even when startup fails. Each
            // AcceptableValueRange restricts what the config file may hold.
            _visible = Config.Bind("Affichage", "Afficher", true, "Afficher le classement à droite du jeu.");
            _toggleKey = Config.Bind("Affichage", "Touche", KeyCode.F8, "Touche pour afficher ou masquer le cadre.");
            _scale = Config.Bind("Affichage", "Echelle", 1f, new ConfigDescription(
                "Taille du cadre, adaptée automatiquement à la hauteur de l'écran.",
                new AcceptableValueRange<float>(0.7f, 2f)));
            _width = Config.Bind("Affichage", "Largeur", 330f, new ConfigDescription(
                "Largeur maximale à 1080 pixels de haut. Le cadre se resserre autour de la liste.",
                new AcceptableValueRange<float>(260f, 600f)));
            _top = Config.Bind("Affichage", "PositionVerticale", 0.33f, new ConfigDescription(
                "Position depuis le haut de l'écran : 0,33 = 33 %, sous la mini-carte.",
                new AcceptableValueRange<float>(0.05f, 0.7f)));
            _margin = Config.Bind("Affichage", "MargeDroite", 20f, new ConfigDescription(
                "Marge depuis le bord droit.",
                new AcceptableValueRange<float>(0f, 300f)));
            _rows = Config.Bind("Affichage", "LignesVisibles", 10, new ConfigDescription(
                "Nombre de lignes visibles avant défilement.",
                new AcceptableValueRange<int>(3, 20)));
            _backgroundOpacity = Config.Bind("Affichage", "OpaciteFond", 0.25f, new ConfigDescription(
                "Opacité du fond : 0.25 correspond à 75 % de transparence.",
                new AcceptableValueRange<float>(0f, 1f)));

            try
            {
                _api = new GameApi();
                _engine = new RankingEngine();
                _panel = new RankingPanel();
                Logger.LogInfo("Character Level 1.0.1 by CyvaNia active. Simple Connecté panel, 75% transparent background. Level = sum of current integer skill levels.");
            }
            catch (Exception exception)
            {
                // A disabled MonoBehaviour gets no Update or OnGUI calls, so nothing runs against
                // a half-built set of helpers.
                enabled = false;
                Logger.LogError("Character Level could not start: incompatible Valheim API. " + exception);
            }
        }

        void Update()
        {
            if (_engine == null) return;
            // realtimeSinceStartup ignores time scale, so the engine's 5-second and 0.5-second
            // timers keep running while the game is paused or slowed.
            try { _engine.Tick(_api, Time.realtimeSinceStartup); }
            catch (Exception exception) { Report(exception); }
        }

        void OnGUI()
        {
            // The toggle key is read only while these conditions hold, so pressing it on a
            // dedicated server or before the character exists does nothing.
            if (_engine == null || _api.NetworkToken == null || _api.IsDedicated || !_api.HasLocalPlayer)
                return;
            try
            {
                // Writing the entry's Value changes the bound setting itself, so visibility is
                // kept in the config rather than in a field.
                if (RankingPanel.TogglePressed(_toggleKey.Value))
                    _visible.Value = !_visible.Value;
                if (!_visible.Value) return;
                _panel.Draw(_engine, _scale.Value, _width.Value, _top.Value, _margin.Value, _rows.Value, _backgroundOpacity.Value);
            }
            catch (Exception exception) { Report(exception); }
        }

        void Report(Exception exception)
        {
            float now = Time.realtimeSinceStartup;
            // Example: an error at 3.0 s is logged and sets the limit to 18.0 s. Any error before
            // 18.0 s is dropped without a trace.
            if (now < _nextError) return;
            _nextError = now + 15f;
            Logger.LogWarning("Character Level: " + exception);
        }

        void OnDestroy()
        {
            // Close resets the engine and marks it closed, so the network handlers it registered
            // ignore any message that arrives later.
            if (_engine != null) _engine.Close();
        }
    }
}
