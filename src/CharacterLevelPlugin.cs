/*
 * Hosts the add-on as a game component. Awake binds the panel settings, then builds the game
 * wrapper, the ranking engine and the panel. Update advances the engine on every frame, OnGUI
 * toggles the panel and draws it from the engine's rows, and OnDestroy closes the engine. The
 * engine is the shared state: when it could not be built it stays null, and every frame method
 * returns early. Errors raised while ticking or drawing are caught and passed to a throttled
 * logger, so a fault that repeats neither stops the component nor floods the log.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CyvaNia.CharacterLevel
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class CharacterLevelPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cyvania.characterlevel";
        public const string PluginName = "Character Level by CyvaNia";
        public const string PluginVersion = "1.0.2";

        private GameApi _api;
        private RankingEngine _engine;
        private RankingPanel _panel;
        private ConfigEntry<bool> _visible;
        private ConfigEntry<KeyCode> _toggleKey;
        private ConfigEntry<float> _scale;
        private ConfigEntry<float> _width;
        private ConfigEntry<float> _top;
        private ConfigEntry<float> _margin;
        private ConfigEntry<int> _rows;
        private ConfigEntry<float> _backgroundOpacity;
        /// <summary>
        /// Earliest real time at which Report may log again; it starts at zero, so the first error
        /// always logs.
        /// </summary>
        private float _nextError;

        private void Awake()
        {
            // Settings are bound before any object is built, so they exist in the config even when
            // startup fails below.
            _visible = Config.Bind("Affichage", "Afficher", true,
                ModSettings.Describe("Afficher le panneau", "Show panel", "Afficher les joueurs connectés et leur niveau à droite de l’écran.", "Show connected players and their levels on the right side of the screen.", null, "Affichage", "Display"));
            _toggleKey = Config.Bind("Affichage", "Touche", KeyCode.F8,
                ModSettings.Describe("Touche d’affichage", "Toggle key", "Touche pour afficher ou masquer le panneau.", "Key used to show or hide the panel.", null, "Affichage", "Display"));
            _scale = Config.Bind("Affichage", "Echelle", 1f,
                ModSettings.Describe("Échelle", "Scale", "Taille du panneau, adaptée à la hauteur de l’écran.", "Panel size, adapted to screen height.", new AcceptableValueRange<float>(0.7f, 2f), "Affichage", "Display"));
            _width = Config.Bind("Affichage", "Largeur", 330f,
                ModSettings.Describe("Largeur maximale", "Maximum width", "Largeur maximale à 1080 pixels de haut. Le panneau se resserre autour de la liste.", "Maximum width at 1080 pixels of screen height. The panel fits around the list.", new AcceptableValueRange<float>(260, 600), "Affichage", "Display"));
            _top = Config.Bind("Affichage", "PositionVerticale", 0.33f,
                ModSettings.Describe("Position verticale", "Vertical position", "Position depuis le haut de l’écran : 0,33 correspond à 33 %.", "Position from the top of the screen: 0.33 means 33%.", new AcceptableValueRange<float>(0.05f, 0.7f), "Affichage", "Display"));
            _margin = Config.Bind("Affichage", "MargeDroite", 20f,
                ModSettings.Describe("Marge à droite", "Right margin", "Marge depuis le bord droit.", "Margin from the right edge.", new AcceptableValueRange<float>(0, 300), "Affichage", "Display"));
            _rows = Config.Bind("Affichage", "LignesVisibles", 10,
                ModSettings.Describe("Lignes visibles", "Visible rows", "Nombre de joueurs visibles avant défilement.", "Number of visible players before scrolling.", new AcceptableValueRange<int>(3, 20), "Affichage", "Display"));
            _backgroundOpacity = Config.Bind("Affichage", "OpaciteFond", 0.25f,
                ModSettings.Describe("Opacité du fond", "Background opacity", "0,25 correspond à 75 % de transparence.", "0.25 means 75% transparency.", new AcceptableValueRange<float>(0, 1), "Affichage", "Display"));
            // If any constructor throws, _engine stays null and the component is disabled; the
            // null checks in Update and OnGUI cover the same case.
            try
            {
                _api = new GameApi();
                _engine = new RankingEngine();
                _panel = new RankingPanel(ModSettings.French);
                Logger.LogInfo("Character Level 1.0.2 by CyvaNia active. Connected players panel, 75% transparent background. Level = sum of current integer skill levels.");
            }
            catch (Exception exception)
            {
                enabled = false;
                Logger.LogError("Character Level could not start: incompatible Valheim API. " + exception);
            }
        }

        private void Update()
        {
            if (_engine == null)
            {
                return;
            }
            try
            {
                // Unscaled real time keeps the engine's 5-second refresh and 0.5-second throttle
                // running while game time is paused or slowed.
                _engine.Tick(_api, Time.realtimeSinceStartup);
            }
            catch (Exception exception)
            {
                Report(exception);
            }
        }

        private void OnGUI()
        {
            // _engine is tested first, so _api is never read when construction failed. The panel
            // draws only for a client with a local character in an active network session.
            if (_engine == null || _api.NetworkToken == null || _api.IsDedicated || !_api.HasLocalPlayer)
            {
                return;
            }
            try
            {
                // The visible state is stored in the config entry rather than in a field, so the
                // key flips the bound setting itself.
                if (RankingPanel.TogglePressed(_toggleKey.Value))
                {
                    _visible.Value = !_visible.Value;
                }
                if (_visible.Value)
                {
                    _panel.Draw(_engine, _scale.Value, _width.Value, _top.Value, _margin.Value, _rows.Value, _backgroundOpacity.Value);
                }
            }
            catch (Exception exception)
            {
                Report(exception);
            }
        }

        /// <summary>
        /// Logs at most one warning per 15 seconds and drops the errors in between; for example,
        /// faults at 3.0 s and 10.0 s log only the first, and the next warning can appear at 18.0 s
        /// or later.
        /// </summary>
        private void Report(Exception exception)
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextError)
            {
                return;
            }
            _nextError = now + 15f;
            Logger.LogWarning("Character Level: " + exception);
        }

        private void OnDestroy()
        {
            // Close clears the session data and makes later ticks and already registered handlers
            // do nothing.
            if (_engine != null)
            {
                _engine.Close();
            }
        }
    }
}
