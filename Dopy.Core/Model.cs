/*
 * Defines the shared data model: enum-to-string mappings for payloads, the PetTask status and
 * PetSnapshot view passed to the renderer, and an RGBA palette system for glyph-based art. Each
 * Raw mapping and its optional reverse falls back to a default value instead of throwing.
 * Snapshots are copied through Clone, which also copies the nested task. A Palette maps single
 * characters to colors, and PaletteLibrary holds the built-in set, looked up by name with a
 * fallback.
 */
using System;

namespace Dopy.Core
{
    /// <summary>
    /// Enum wire strings (lowercase / camelCase) used as payload values, not
    /// C# identifiers.
    /// </summary>
    public static class EnumNames
    {
        /// <summary>
        /// Any value not listed, such as a cast integer, maps to "standing".
        /// </summary>
        public static string Raw(this Posture p) => p switch
        {
            Posture.Standing => "standing",
            Posture.Sitting => "sitting",
            Posture.Sleeping => "sleeping",
            Posture.Working => "working",
            _ => "standing",
        };
        /// <summary>
        /// Matching is exact and case-sensitive, so "Sitting", an empty string or null all fall
        /// through to Standing.
        /// </summary>
        public static Posture ToPosture(this string raw) => raw switch
        {
            "standing" => Posture.Standing,
            "sitting" => Posture.Sitting,
            "sleeping" => Posture.Sleeping,
            "working" => Posture.Working,
            _ => Posture.Standing,
        };

        /// <summary>
        /// No reverse parser for PetState appears here; multi-word states use camelCase, e.g.
        /// LookingAtCursor gives "lookingAtCursor".
        /// </summary>
        public static string Raw(this PetState s) => s switch
        {
            PetState.Idle => "idle",
            PetState.LookingAtCursor => "lookingAtCursor",
            PetState.Walking => "walking",
            PetState.Sleeping => "sleeping",
            PetState.Busy => "busy",
            PetState.Emoting => "emoting",
            PetState.Dragging => "dragging",
            _ => "idle",
        };

        public static string Raw(this BehaviorMode m) => m switch
        {
            BehaviorMode.Autonomous => "autonomous",
            BehaviorMode.Focused => "focused",
            BehaviorMode.DoNotDisturb => "doNotDisturb",
            _ => "autonomous",
        };
        /// <summary>
        /// Not an extension method, unlike ToPosture, so callers write EnumNames.ToMode(raw);
        /// unknown strings give Autonomous.
        /// </summary>
        public static BehaviorMode ToMode(string raw) => raw switch
        {
            "autonomous" => BehaviorMode.Autonomous,
            "focused" => BehaviorMode.Focused,
            "doNotDisturb" => BehaviorMode.DoNotDisturb,
            _ => BehaviorMode.Autonomous,
        };

        /// <summary>
        /// Unlisted values fall back to "center".
        /// </summary>
        public static string Raw(this Facing f) => f switch
        {
            Facing.Center => "center",
            Facing.Left => "left",
            Facing.Right => "right",
            Facing.Up => "up",
            Facing.Down => "down",
            _ => "center",
        };

        /// <summary>
        /// Only Left maps to "left"; every other value, including Right, maps to "right".
        /// </summary>
        public static string Raw(this WallSide w) => w switch
        {
            WallSide.Left => "left",
            _ => "right",
        };
    }

    /// <summary>A user-visible in-progress status: a name and an optional progress value.</summary>
    public sealed class PetTask
    {
        public string Name { get; set; }
        /// <summary>
        /// The constructor default is -1 when no progress is given.
        /// </summary>
        public double Progress { get; set; }
        /// <summary>
        /// Set to the current UTC time at construction.
        /// </summary>
        public DateTime StartedAt { get; set; }

        public PetTask(string name, double progress = -1)
        {
            Name = name;
            Progress = progress;
            StartedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// StartedAt is reassigned after the constructor has stamped the current time, so the copy
        /// keeps the original start time.
        /// </summary>
        public PetTask Clone() => new PetTask(Name, Progress) { StartedAt = StartedAt };
    }

    /// <summary>Snapshot of the pet for the renderer.</summary>
    public sealed class PetSnapshot
    {
        /// <summary>
        /// The default appearance string matches the name of PaletteLibrary.MyCat.
        /// </summary>
        public string Appearance { get; set; } = "mycat";
        public bool Visible { get; set; } = true;
        public PetState State { get; set; }
        public BehaviorMode Mode { get; set; }
        public Facing Facing { get; set; }
        public string BubbleText { get; set; } = "";
        /// <summary>
        /// Null when there is no in-progress task.
        /// </summary>
        public PetTask? Task { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string ActiveAnimation { get; set; } = "";
        public bool Mirrored { get; set; }

        /// <summary>
        /// The task is cloned too, so changing a copy's Task does not affect the source snapshot.
        /// </summary>
        public PetSnapshot Clone() => new PetSnapshot
        {
            Appearance = Appearance,
            Visible = Visible,
            State = State,
            Mode = Mode,
            Facing = Facing,
            BubbleText = BubbleText,
            Task = Task?.Clone(),
            X = X,
            Y = Y,
            ActiveAnimation = ActiveAnimation,
            Mirrored = Mirrored,
        };
    }

    /// <summary>RGBA color.</summary>
    public readonly struct Rgba
    {
        public readonly byte R, G, B, A;
        public Rgba(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
        /// <summary>
        /// Takes the low 24 bits as RGB, e.g. 0x123456 gives R=0x12, G=0x34, B=0x56; any bits above
        /// those are dropped and alpha comes from a.
        /// </summary>
        public static Rgba Hex(uint hex, byte a = 255) =>
            new Rgba((byte)((hex >> 16) & 0xFF), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF), a);
        /// <summary>
        /// Fully transparent black; returned for '.' and for unknown glyphs.
        /// </summary>
        public static readonly Rgba Clear = new Rgba(0, 0, 0, 0);
    }

    /// <summary>A named palette mapping ASCII glyphs to RGBA; '.' is always transparent and
    /// unknown glyphs are transparent too.</summary>
    public sealed class Palette
    {
        private readonly Dictionary<char, Rgba> _map;
        public string Name { get; }
        public Palette(string name, Dictionary<char, Rgba> map)
        {
            Name = name;
            // Copies the caller's map, so later changes to it do not affect the palette, and then
            // sets '.' to Clear, overriding any '.' entry the caller supplied.
            _map = new Dictionary<char, Rgba>(map)
            {
                ['.'] = Rgba.Clear,
            };
        }
        /// <summary>
        /// A glyph missing from the map renders transparent rather than throwing.
        /// </summary>
        public Rgba ColorFor(char ch) => _map.TryGetValue(ch, out var c) ? c : Rgba.Clear;
    }

    public static class PaletteLibrary
    {
        /// <summary>
        /// Every built-in palette defines the same eight glyphs, so art drawn with them renders
        /// with any palette.
        /// </summary>
        public static readonly Palette Gray = new Palette("gray", new Dictionary<char, Rgba>
        {
            ['o'] = Rgba.Hex(0x3A3A3A), ['b'] = Rgba.Hex(0xB8B8B8), ['l'] = Rgba.Hex(0xD2D2D2),
            ['w'] = Rgba.Hex(0xF0F0F0), ['e'] = Rgba.Hex(0x2A2A2A), ['c'] = Rgba.Hex(0xF2A6B2),
            ['m'] = Rgba.Hex(0x6E5A5A), ['s'] = Rgba.Hex(0xE8A0A8),
        });

        public static readonly Palette Orange = new Palette("orange", new Dictionary<char, Rgba>
        {
            ['o'] = Rgba.Hex(0x8A4A18), ['b'] = Rgba.Hex(0xF2A65A), ['l'] = Rgba.Hex(0xF6BE80),
            ['w'] = Rgba.Hex(0xFBE6C8), ['e'] = Rgba.Hex(0x3A2410), ['c'] = Rgba.Hex(0xEF8AA0),
            ['m'] = Rgba.Hex(0x8A5A3A), ['s'] = Rgba.Hex(0xEFA77E),
        });

        public static readonly Palette Black = new Palette("black", new Dictionary<char, Rgba>
        {
            ['o'] = Rgba.Hex(0x141414), ['b'] = Rgba.Hex(0x4A4A4A), ['l'] = Rgba.Hex(0x5E5E5E),
            ['w'] = Rgba.Hex(0x9A9A9A), ['e'] = Rgba.Hex(0xEDEDED), ['c'] = Rgba.Hex(0xD98AA0),
            ['m'] = Rgba.Hex(0x222222), ['s'] = Rgba.Hex(0xB06A78),
        });

        public static readonly Palette White = new Palette("white", new Dictionary<char, Rgba>
        {
            ['o'] = Rgba.Hex(0xBDBDBD), ['b'] = Rgba.Hex(0xF4F4F4), ['l'] = Rgba.Hex(0xFFFFFF),
            ['w'] = Rgba.Hex(0xFFFFFF), ['e'] = Rgba.Hex(0x3A3A3A), ['c'] = Rgba.Hex(0xF2A6B2),
            ['m'] = Rgba.Hex(0x9A8A8A), ['s'] = Rgba.Hex(0xF0B8C0),
        });

        public static readonly Palette Blue = new Palette("blue", new Dictionary<char, Rgba>
        {
            ['o'] = Rgba.Hex(0x2E4468), ['b'] = Rgba.Hex(0x7FA8D8), ['l'] = Rgba.Hex(0xA0C2E8),
            ['w'] = Rgba.Hex(0xDCEAF8), ['e'] = Rgba.Hex(0x1C2A40), ['c'] = Rgba.Hex(0xF2A6B2),
            ['m'] = Rgba.Hex(0x3A5070), ['s'] = Rgba.Hex(0xE8A0A8),
        });

        public static readonly Palette Pink = new Palette("pink", new Dictionary<char, Rgba>
        {
            ['o'] = Rgba.Hex(0xA0496A), ['b'] = Rgba.Hex(0xF3A7C4), ['l'] = Rgba.Hex(0xF8C2D8),
            ['w'] = Rgba.Hex(0xFFE2EE), ['e'] = Rgba.Hex(0x5A2438), ['c'] = Rgba.Hex(0xE2628A),
            ['m'] = Rgba.Hex(0x9A4A68), ['s'] = Rgba.Hex(0xF0B8C8),
        });

        public static readonly Palette MyCat = new Palette("mycat", new Dictionary<char, Rgba>
        {
            ['o'] = Rgba.Hex(0x060605), ['b'] = Rgba.Hex(0x969595), ['l'] = Rgba.Hex(0xB0AFAF),
            ['w'] = Rgba.Hex(0xF0F0F0), ['e'] = Rgba.Hex(0x060605), ['c'] = Rgba.Hex(0xF2A6B2),
            ['m'] = Rgba.Hex(0x6E5A5A), ['s'] = Rgba.Hex(0xE8A0A8),
        });

        /// <summary>
        /// MyCat comes first, so it leads the list returned by Names.
        /// </summary>
        public static readonly IReadOnlyList<Palette> All = new Palette[]
        {
            MyCat, Gray, Orange, Black, White, Blue, Pink,
        };

        /// <summary>
        /// Exact, case-sensitive name match; an unknown name returns Gray, not the first entry
        /// MyCat.
        /// </summary>
        public static Palette Named(string name)
            => All.FirstOrDefault(p => p.Name == name) ?? Gray;

        /// <summary>
        /// Builds a new list on each call.
        /// </summary>
        public static IReadOnlyList<string> Names
            => All.Select(p => p.Name).ToList();
    }
}
