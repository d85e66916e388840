/*
 * Holds the attributes of one XML element as string parameters under lowercased names. Lookups
 * resolve through a chain of parent parameter sets, so a child overrides only what it names. Typed
 * getters parse the raw text and, on bad input, log a warning to the in-game console and the mod
 * log and return the caller's default. The main and accent palettes follow the same chain: a set
 * creates its own palette only when it names that colour or has no parent.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Celeste.Mod.evmeTor.ProceduralTile
{
    public class ProceduralTilesetParams
    {
        public readonly int VariationsPerTileType;

        private readonly Dictionary<string, string> _rawParams = new();

        public ProceduralTilesetColorPalette Colors
        {
            // Falls back to the nearest ancestor that has a palette. The constructor gives every
            // root one.
            get => _mainColorPalette ?? _inheritFrom?.Colors;
            set => _mainColorPalette = value;
        }
        public ProceduralTilesetColorPalette AccentColors
        {
            // Every root also gets an accent palette in the constructor. A child that sets only
            // color therefore still takes the nearest ancestor's accent, not one built from its
            // own colour.
            get => _secondaryColorPalette ?? _inheritFrom?.AccentColors ?? Colors;
            set => _secondaryColorPalette = value;
        }

        public bool HasOwnColor => _mainColorPalette != null;
        public bool HasOwnAccent => _secondaryColorPalette != null;

        private ProceduralTilesetColorPalette _mainColorPalette = null;
        private ProceduralTilesetColorPalette _secondaryColorPalette = null;
        private ProceduralTilesetParams _inheritFrom = null;

        public ProceduralTilesetParams(XmlElement elem, ProceduralTilesetParams parent = null)
        {
            VariationsPerTileType = 6;
            _inheritFrom = parent;
            bool hasOwnColor = false;
            bool hasOwnSecondary = false;

            for (int i = 0; i < elem.Attributes.Count; i++)
            {
                XmlAttribute attr = elem.Attributes[i];
                if (string.IsNullOrEmpty(attr?.Name) || string.IsNullOrEmpty(attr?.Value))
                    continue;
                string key = attr.Name.ToLower();
                // Keys are lowercased and Dictionary.Add throws on a repeated key, so attributes
                // that differ only in case, such as Color and color, raise an exception.
                _rawParams.Add(key, attr.Value);

                if (key == "color") hasOwnColor = true;
                if (key == "accent") hasOwnSecondary = true;
            }

            if (hasOwnColor || _inheritFrom == null)
                Colors = new ProceduralTilesetColorPalette(GetColor("color", Color.DarkGray));
            if (hasOwnSecondary || _inheritFrom == null)
                AccentColors = new ProceduralTilesetColorPalette(GetColor("accent", Colors.Primary));
        }

        private string GetRaw(string name)
        {
            // Lookup is case-sensitive against the lowercased keys, so callers must pass lowercase
            // names. A miss walks up each parent in turn and yields null past the root.
            if (_rawParams.ContainsKey(name)) return _rawParams[name];
            else if (_inheritFrom != null) return _inheritFrom.GetRaw(name);
            else return null;
        }

        public string GetString(string name, string dflt = null)
        {
            return GetRaw(name) ?? dflt;
        }

        public int GetInt(string name, int dflt = 0)
        {
            string val = GetRaw(name);
            if (string.IsNullOrEmpty(val)) return dflt;

            // This overload parses with the current culture.
            if (int.TryParse(val, out int num))
                return num;
            else
            {
                string log = $"Procedural tileset: encountered unexpected parameter value. Expected integer, got '{val}'";
                Engine.Commands.Log(log);
                Logger.Log(LogLevel.Warn, "evmeTor", log);
                return dflt;
            }
        }

        public float GetFloat(string name, float dflt = 0f)
        {
            string val = GetRaw(name);
            if (string.IsNullOrEmpty(val)) return dflt;

            // The decimal separator is '.', whatever the machine's locale.
            if (float.TryParse(val, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float num))
                return num;
            else
            {
                string log = $"Procedural tileset: encountered unexpected parameter value. Expected number, got '{val}'";
                Engine.Commands.Log(log);
                Logger.Log(LogLevel.Warn, "evmeTor", log);
                return dflt;
            }
        }

        private static readonly string ColorRegex = "^[0-9a-fA-F]{6}$";
        public Color GetColor(string name, Color dflt = default)
        {
            string val = GetRaw(name);
            if (string.IsNullOrEmpty(val)) return dflt;

            // Accepts exactly six hex digits, with no leading # and no alpha pair.
            if (Regex.IsMatch(val, ColorRegex))
            {
                return Calc.HexToColorWithAlpha(val);
            }
            else
            {
                string log = $"Procedural tileset: encountered unexpected parameter value. Expected color, got '{val}'";
                Engine.Commands.Log(log);
                Logger.Log(LogLevel.Warn, "evmeTor", log);
                return dflt;
            }
        }
    }
}
