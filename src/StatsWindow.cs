using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BuildStats;

/// <summary>
/// The window. Toggle it with the key from the config; Escape closes it. It doesn't close
/// on its own when you move, only when you press the key again. While it's open, you can't
/// move or zoom the camera and you can't click on the world. The pointer is free, so you
/// can drag the title bar.
/// </summary>
[HarmonyPatch]
internal static class StatsWindow
{
    /// <summary>
    /// Which categories the Resources used tab sums; the Built and Crafted tabs ignore it.
    /// </summary>
    private enum MaterialFilter { All, Building, Crafting }
    private enum Tab { Built, Materials, Crafted }
    /// <summary>
    /// One table line: PerPlayer lines up by index with _players, and Total is the sum of
    /// PerPlayer.
    /// </summary>
    private sealed class Row
    {
        public string Name;
        public int[] PerPlayer;
        public int Total;
    }

    /// <summary>
    /// The zoom lock reads this to decide whether to restore the camera distance.
    /// </summary>
    internal static bool IsOpen => _open;
    /// <summary>
    /// Tick reads this so the toggle key can be typed into the search field.
    /// </summary>
    internal static bool SearchFocused => _searchFocused;

    // Sorting, searching and the usual resolution scaling.

    private const int WindowId = 4346708;
    /// <summary>
    /// Column widths in fixed units, before scaling; FitWidth counts NumberWidth per player column.
    /// </summary>
    private const float ItemWidth = 230f;
    private const float NumberWidth = 96f;
    private static string _sortBy = SortTotal;
    private static bool _sortDescending = true;
    private static string _search = "";
    private static float _scale = 1f;

    private static bool _open;
    private static Tab _tab;
    private static MaterialFilter _filter;
    /// <summary>
    /// Set by a click and applied on the next Layout event, so a frame's layout and repaint see the
    /// same rows.
    /// </summary>
    private static Tab? _nextTab;

    // A player's column is sorted by the player's key, not by index, since the index of a
    // player can move when the list changes. Pressing the same header again flips the order.
    private const string SortTotal = "#total";
    private const string SortName = "#name";
    private const string SearchControl = "BuildStatsSearch";
    /// <summary>
    /// The sort key a header click asked for; the Layout step compares it with _sortBy to flip or
    /// switch the order.
    /// </summary>
    private static string _nextSort;
    private static bool _searchFocused;

    // Player keys and the names shown for them; players known only by id get a numbered label.
    private static string[] _players = Array.Empty<string>();
    private static string[] _labels = Array.Empty<string>();
    /// <summary>
    /// Set by a filter click and applied on the next Layout event, like _nextTab.
    /// </summary>
    private static MaterialFilter? _nextFilter;

    /// <summary>
    /// Filled per token on first use and never cleared, so each token is looked up once per
    /// session.
    /// </summary>
    private static readonly Dictionary<string, string> Localized = new Dictionary<string, string>();

    private static Vector2 _scroll;
    /// <summary>
    /// Replaced whole by BuildRows rather than changed in place, so a frame never sees a half-built
    /// list.
    /// </summary>
    private static List<Row> _rows = new List<Row>();
    private static Row _totals;
    private static Rect _rect;
    private static bool _centered;

    private static bool CanOpen()
    {
        if (Player.m_localPlayer == null)  return false; // on the title screen
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
        if (Chat.instance != null && Chat.instance.HasFocus())                return false; // you're typing
        return true;
    }

    private static void Open()
    {
        _open = true;
        _scroll = Vector2.zero;

        // The size is set only on the first open; later opens keep where the window was. FitWidth
        // replaces the width on every Layout event, so only the 520 height lasts.
        if (_rect.width <= 0f)
        {
            // In fixed units; Draw scales them to the screen.
            _rect = new Rect(0f, 0f, 760f, 520f);
        }
    }

    // While the window is open, the player and the camera take no input, the pointer is
    // freed, and Escape closes the window instead of opening the menu.

    [HarmonyPatch(typeof(Player), "TakeInput")]
    [HarmonyPostfix]
    private static void BlockPlayerInput(ref bool __result)
    {
        // A postfix that overrides whatever the game decided, so no movement or action input gets
        // through.
        if (_open) __result = false;
    }

    // Camera

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    [HarmonyPostfix]
    private static void BlockControllerInput(ref bool __result)
    {
        if (_open) __result = false;
    }

    // Pointer

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    [HarmonyPrefix]
    private static bool FreeCursor()
    {
        if (!_open) return true;

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Skipping the original keeps the game from locking and hiding the pointer again.
        return false;
    }

    // Escape

    [HarmonyPatch(typeof(Menu), "Update")]
    [HarmonyPrefix]
    private static bool EscCloses()
    {
        if (!_open) return true;

        if (Input.GetKeyDown(KeyCode.Escape))
            _open = false;

        // Menu.Update doesn't run at all while open, so Escape only closes the window.
        return false; // and the menu stays closed too
    }

    // The window

    /// <summary>Opens and closes the window on the toggle key, which is ignored while the
    /// search field has focus so it can be typed as text.</summary>
    internal static void Tick()
    {
        // Without this the window would stay open on the title screen with no player behind it.
        if (_open && Player.m_localPlayer == null) _open = false; // char logout with the window open

        // A closed window can't hold focus. A stale flag would swallow the toggle key, and the
        // window could never be opened again.
        if (!_open) _searchFocused = false;
        if (_searchFocused)     return;                           // a character being typed, not a command
        if (!Input.GetKeyDown(Plugin.ToggleKey.Value)) return;

        // Closing needs no checks; only opening goes through CanOpen.
        if (_open) _open = false;
        else if (CanOpen()) Open();
    }

    internal static void Draw()
    {
        if (!_open) return;

        Styles.Ensure();

        // Drawn in fixed units and scaled up to whatever the screen has, so the text comes
        // out the same size on a 1080p screen as on a 4K one. Screen is asked in pixels,
        // hence the division.
        _scale = Mathf.Max(1f, Screen.height / 1080f);
        // On a 2160-pixel-high screen the scale is 2, so w and h are half the pixel size. Below
        // 1080 pixels the scale stays 1, so nothing shrinks.
        GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));

        float w = Screen.width / _scale;
        float h = Screen.height / _scale;

        // What previous clicks asked for gets done here, once, on Layout, so the layout and
        // the drawing of a frame see the same rows.
        if (Event.current.type == EventType.Layout)
        {
            // Changing tab scrolls back to the top. Clicking the tab already shown changes
            // nothing.
            if (_nextTab is Tab t && t != _tab) { _tab = t; _scroll = Vector2.zero; }
            if (_nextFilter is MaterialFilter f) _filter = f;
            if (_nextSort != null)
            {
                // Pressing by name sorts A-Z the first time.
                if (_nextSort == _sortBy) _sortDescending = !_sortDescending;
                else
                {
                    _sortBy = _nextSort;
                    // Name starts ascending, while the total and player columns start with the
                    // highest first.
                    _sortDescending = _sortBy != SortName;
                }
                _nextSort = null;
            }

            _nextTab = null;
            _nextFilter = null;
            // Rows, labels and totals are rebuilt on every Layout event, so new stats and search
            // text show up without extra bookkeeping.
            BuildRows();
            FitWidth(w);
        }

        if (!_centered)
        {
            // First time: right in the middle of the screen.
            _centered = true;
            _rect.position = new Vector2((w - _rect.width) / 2f, (h - _rect.height) / 2f);
        }

        // The returned rect includes any drag done inside DrawWindow.
        _rect = GUI.Window(WindowId, _rect, DrawWindow, GUIContent.none, Styles.Window);

        // Kept on screen, so the title bar never gets lost.
        _rect.x = Mathf.Clamp(_rect.x, 0f, w - _rect.width);
        _rect.y = Mathf.Clamp(_rect.y, 0f, h - _rect.height);
    }

    private static void DrawWindow(int id)
    {
        // Title

        GUILayout.BeginHorizontal();
        GUILayout.Label("Build stats", Styles.Title);
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("x", Styles.Close, GUILayout.Width(28f)))
        {
            _open = false;
        }

        GUILayout.EndHorizontal();

        // Tabs and filters

        GUILayout.BeginHorizontal();
        TabButton("Things built", Tab.Built);
        TabButton("Resources used", Tab.Materials);
        TabButton("Crafted", Tab.Crafted);

        GUILayout.FlexibleSpace();

        if (_tab == Tab.Materials)
        {
            FilterButton("All", MaterialFilter.All);
            FilterButton("Building", MaterialFilter.Building);
            FilterButton("Crafting", MaterialFilter.Crafting);
        }

        GUILayout.Space(10f);
        GUI.SetNextControlName(SearchControl);
        // The field takes at most 40 characters.
        _search = GUILayout.TextField(_search ?? "", 40, Styles.Search, GUILayout.Width(190f));

        // The hint is drawn over the field's own rect and only while it is empty and unfocused, so
        // it never covers typed text.
        if (string.IsNullOrEmpty(_search) && GUI.GetNameOfFocusedControl() != SearchControl)
            GUI.Label(GUILayoutUtility.GetLastRect(), "Search...", Styles.SearchHint);

        // Read on Repaint, once a frame, after the field has taken its events.
        if (Event.current.type == EventType.Repaint)
            _searchFocused = GUI.GetNameOfFocusedControl() == SearchControl;

        GUILayout.EndHorizontal();
        GUILayout.Space(6f);

        // Content

        if (_rows.Count == 0)
        {
            GUILayout.FlexibleSpace();
            GUILayout.Label(
                _search is { Length: > 0 }
                    ? "Nothing matches \"" + _search + "\"."
                    : _tab == Tab.Built
                    ? "Nothing built yet."
                    : _tab == Tab.Crafted
                        ? "Nothing crafted yet."
                        : "No resources used yet.",
                Styles.Empty);
            GUILayout.FlexibleSpace();
        }
        else
        {
            string first = _tab == Tab.Built ? "Piece" : _tab == Tab.Crafted ? "Kind" : "Material";

            // When the columns don't fit, the scrolling covers everything -- even the header
            // and the total -- so the columns don't end up out of line. Normally only the rows
            // scroll, and the total stays at the bottom.
            if (_tooWide) _scroll = GUILayout.BeginScrollView(_scroll, true, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar);

            // The header shows _labels but sorts by the keys in _players, so unnamed players sort
            // under their id, not under "Unknown n".
            DrawRow(first, _labels, null, "Total", Styles.Header, Styles.HeaderNum);

            if (!_tooWide)
                _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);

            for (int r = 0; r < _rows.Count; r++)
            {
                var row = _rows[r];
                DrawRow(row.Name, null, row.PerPlayer, row.Total.ToString("N0"),
                        r % 2 == 0 ? Styles.Cell : Styles.CellAlt,
                        r % 2 == 0 ? Styles.Num : Styles.NumAlt,
                        r % 2 == 0 ? Styles.Top : Styles.TopAlt);
            }

            if (!_tooWide) GUILayout.EndScrollView();

            DrawRow("All", null, _totals.PerPlayer, _totals.Total.ToString("N0"),
                    Styles.TotalCell, Styles.TotalNum, Styles.TotalTop);

            if (_tooWide) GUILayout.EndScrollView();
        }

        // Footer

        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        GUILayout.Label(StatusText(), Styles.Footer);
        GUILayout.FlexibleSpace();
        GUILayout.Label(Plugin.ToggleKey.Value + " or Esc to close", Styles.Footer);
        GUILayout.EndHorizontal();

        // Called last, so the close button in the top 40 units still gets its click. The 10000
        // width covers the title bar at any window width.
        GUI.DragWindow(new Rect(0f, 0f, 10000f, 40f));
    }

    // The window grows so each player gets their own column -- but only as much as the
    // screen allows; if there are more players than that, the content scrolls instead.
    private static bool _tooWide;

    private static void FitWidth(float screenW)
    {
        // Each player gets a column, plus a total column once there are two or more.
        int players = _players.Length + (_players.Length > 1 ? 1 : 0);
        // With 3 players: 24 + 240 + 24 + 4 × 98 = 680. On a 1920-wide screen at scale 1 the limit
        // is 1880, so nothing scrolls sideways.
        float wanted = 12f * 2f + 240f + 24f + players * (NumberWidth + 2f);
        float max = Mathf.Max(560f, screenW - 40f);

        _tooWide = wanted > max;
        // Never narrower than 560, even with one player.
        _rect.width = Mathf.Clamp(wanted, 560f, max);
    }

    /// <summary>A single row in the table: the name, a cell per player, then the total
    /// where there is more than one player. The header row has sort buttons instead.</summary>
    private static void DrawRow(string name, string[] heads, int[] values, string total,
                                GUIStyle cell, GUIStyle num, GUIStyle top = null)
    {
        int players = _players.Length;

        // Null for data rows, which take their height from the style.
        GUILayoutOption height = null;
        if (heads != null)
        {
            // Every cell in the header is the same height, so a long player name takes two
            // lines for all of them instead of cutting one column off.
            float tall = cell.CalcHeight(new GUIContent(name), ItemWidth);
            for (int i = 0; i < players; i++)
                tall = Mathf.Max(tall, num.CalcHeight(new GUIContent(heads[i]), NumberWidth));
            height = GUILayout.Height(tall);
        }

        // The highest number in the row gets its own style, only where there are at least
        // two players to compare.
        int highest = 0;
        // Ties all get the highlight. A row of zeros gets none, since highest stays 0.
        if (values != null && top != null && players > 1)
            for (int i = 0; i < players; i++) highest = Mathf.Max(highest, values[i]);

        GUILayout.BeginHorizontal();

        if (heads != null)
        {
            HeaderButton(name, SortName, cell, Options(ItemWidth, height));
            for (int i = 0; i < players; i++)
                HeaderButton(heads[i], _players[i], num, Options(NumberWidth, height));
            if (players > 1)
                HeaderButton(total, SortTotal, num, Options(NumberWidth, height));
        }
        else
        {
            GUILayout.Label(name, cell, Options(ItemWidth, height));
            for (int i = 0; i < players; i++)
            {
                // Zero shows as a dash, so the counts that exist stand out.
                string text = values[i] == 0 ? "-" : values[i].ToString("N0");
                GUIStyle style = highest > 0 && values[i] == highest ? top : num;
                GUILayout.Label(text, style, Options(NumberWidth, height));
            }
            if (players > 1)
                GUILayout.Label(total, num, Options(NumberWidth, height));
        }

        // Extends the cell right to the end of the window. Without this, the background is
        // only as wide as the columns and stops short.
        GUILayout.Label(GUIContent.none, cell,
                        height == null ? new[] { GUILayout.ExpandWidth(true) }
                                       : new[] { GUILayout.ExpandWidth(true), height });

        GUILayout.EndHorizontal();
    }

    private static void HeaderButton(string text, string sortKey, GUIStyle style, GUILayoutOption[] options)
    {
        bool on = _sortBy == sortKey;
        if (on)
        {
            // The arrow goes next to the text, not at the end of the cell.
            text = style.alignment == TextAnchor.MiddleLeft || style.alignment == TextAnchor.UpperLeft
                 ? text + (_sortDescending ? " ▼" : " ▲")
                 : (_sortDescending ? "▼ " : "▲ ") + text;
        }

        // The style is compared by reference to pick the matching "on" style for the name column
        // or a number column.
        if (GUILayout.Button(text, on ? style == Styles.Header ? Styles.HeaderOn : Styles.HeaderNumOn : style, options))
            _nextSort = sortKey;
    }

    /// <summary>
    /// A fresh array each call, with the height option only for header cells.
    /// </summary>
    private static GUILayoutOption[] Options(float width, GUILayoutOption height) =>
        height == null ? new[] { GUILayout.Width(width) } : new[] { GUILayout.Width(width), height };

    private static void TabButton(string text, Tab tab)
    {
        if (GUILayout.Button(text, _tab == tab ? Styles.TabOn : Styles.Tab))
            _nextTab = tab;
    }

    private static void FilterButton(string text, MaterialFilter f)
    {
        if (GUILayout.Button(text, _filter == f ? Styles.FilterOn : Styles.Filter))
            _nextFilter = f;
    }

    // Status: waiting, no data, or modded

    private static string StatusText()
    {
        if (StatsSync.ServerHasMod) return "All players on this world. Kept by the server.";
        if (StatsSync.Waiting)      return "Getting stats from the server...";
        return "The server doesn't run BuildStats: showing only your builds this session.";
    }

    // What goes in the rows

    private static void BuildRows()
    {
        StatsStore store = StatsSync.View;

        // Named players first, then those known only by id.
        var named = store.Players.Where(p => !p.StartsWith(Backfill.IdPrefix)).ToList();
        var unnamed = store.Players.Where(p => p.StartsWith(Backfill.IdPrefix)).ToList();
        _players = named.Concat(unnamed).ToArray();
        // Unknown players are numbered by their order in the store, so "Unknown 1" can label a
        // different id once the list changes.
        _labels = named.Concat(unnamed.Select((_, i) => "Unknown " + (i + 1))).ToArray();

        Category[] cats =
            _tab == Tab.Built   ? new[] { Category.Built } :
            _tab == Tab.Crafted ? new[] { Category.Crafted } :
            _filter == MaterialFilter.Building ? new[] { Category.BuildMaterials } :
            _filter == MaterialFilter.Crafting ? new[] { Category.CraftMaterials } :
                                                 new[] { Category.BuildMaterials, Category.CraftMaterials };

        var rows = new List<Row>();
        // A new totals row on every rebuild, so counts never add up across frames.
        _totals = new Row { Name = "All", PerPlayer = new int[_players.Length] };

        // Distinct makes a resource used for both building and crafting one row. Under All, 10
        // wood for building and 5 for crafting show as 15.
        foreach (string token in cats.SelectMany(store.Tokens).Distinct())
        {
            var row = new Row { Name = Localize(token), PerPlayer = new int[_players.Length] };

            for (int i = 0; i < _players.Length; i++)
            {
                foreach (var cat in cats)
                    row.PerPlayer[i] += store.Get(_players[i], cat, token);

                row.Total += row.PerPlayer[i];
            }

            // Rows nobody has any count for are left out.
            if (row.Total > 0) rows.Add(row);
        }

        // The search matches the shown, localized name.
        if (!string.IsNullOrEmpty(_search))
            rows = rows.Where(r => r.Name.IndexOf(_search, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();

        // Totals after the filter, so they match what's shown.
        foreach (var row in rows)
        {
            for (int i = 0; i < _players.Length; i++)
                _totals.PerPlayer[i] += row.PerPlayer[i];
            _totals.Total += row.Total;
        }

        // The sort runs here, after the search, so only the rows that are shown get sorted.
        // A player column that is gone falls back to the total.
        int column = Array.IndexOf(_players, _sortBy);
        if (_sortBy != SortTotal && _sortBy != SortName && column < 0) _sortBy = SortTotal;

        int sign = _sortDescending ? -1 : 1;
        rows.Sort((a, b) =>
        {
            // Sorting by name leaves this 0 and compares names below, with the same sign.
            int by = _sortBy == SortName               ? 0
                   : column >= 0                       ? a.PerPlayer[column].CompareTo(b.PerPlayer[column])
                   :                                     a.Total.CompareTo(b.Total);
            by *= sign;
            if (by == 0 && _sortBy == SortName)
            {
                by = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) * sign;
            }
            // Equal values in a player column fall back to the larger total first, whatever the
            // direction.
            if (by == 0 && column >= 0) by = b.Total.CompareTo(a.Total); // most first, then by name
            // Rows still equal end up in name order, A-Z, so the order is stable from frame to
            // frame.
            return by == 0 ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) : by;
        });

        _rows = rows;
    }

    /// <summary>In the game's own language, cached per token.</summary>
    private static string Localize(string token)
    {
        if (Localized.TryGetValue(token, out string name)) return name;

        name = Localization.instance != null ? Localization.instance.Localize(token) : token;
        // An empty translation falls back to the raw token, so a row never goes blank.
        if (string.IsNullOrEmpty(name)) name = token;

        Localized[token] = name;
        return name;
    }

    // Look

    /// <summary>Fonts, colours and backgrounds of the window, built once on the first draw.</summary>
    private static class Styles
    {
        private static readonly Color Gold = new Color(1f, 0.74f, 0.36f);
        private static readonly Color Text = new Color(0.93f, 0.90f, 0.84f);
        private static readonly Color Hot = new Color(1f, 0.62f, 0.20f);
        private static readonly Color Dim = new Color(0.66f, 0.62f, 0.55f);

        internal static GUIStyle Window, Title, Close,
                                Tab, TabOn, Filter, FilterOn,
                                Header, HeaderNum, HeaderOn, HeaderNumOn, Search, SearchHint,
                                Cell, CellAlt, Num, NumAlt, Top, TopAlt,
                                TotalCell, TotalNum, TotalTop, Footer, Empty;

        private static bool _made;

        internal static void Ensure()
        {
            if (_made) return;
            // Set before building, so the styles are made only once.
            _made = true;

            // The game's serif font, bold where it is loaded -- looked up here, on the first
            // draw, once the game's fonts are loaded.
            Font fancy = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f.name.StartsWith("AveriaSerifLibre-Bold"))
                      ?? Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f.name.StartsWith("AveriaSerifLibre"));

            var dark    = Solid(new Color(0.09f, 0.075f, 0.06f, 0.95f));
            var darker  = Solid(new Color(1f, 1f, 1f, 0.035f));
            var band    = Solid(new Color(0f, 0f, 0f, 0.35f));
            var tabBg   = Solid(new Color(1f, 1f, 1f, 0.06f));
            var tabOn   = Solid(new Color(1f, 0.74f, 0.36f, 0.22f));
            var totalBg = Solid(new Color(1f, 0.74f, 0.36f, 0.12f));

            Window = new GUIStyle
            {
                normal = { background = dark },
                padding = new RectOffset(16, 16, 12, 12),
                border = new RectOffset(2, 2, 2, 2),
            };

            // Padding instead of explicit sizes: the font decides how tall a style is, so
            // the title can be bigger without touching anything else.
            Title        = Make(fancy, 22, Gold, FontStyle.Bold);
            Close        = Make(fancy, 18, Dim, FontStyle.Normal, TextAnchor.MiddleCenter);
            Close.hover.textColor = Gold;

            Tab          = Make(fancy, 15, Dim, FontStyle.Bold, TextAnchor.MiddleCenter, tabBg, new RectOffset(14, 14, 6, 6));
            Tab.hover.textColor = Text;
            TabOn        = Make(fancy, 15, Gold, FontStyle.Bold, TextAnchor.MiddleCenter, tabOn, new RectOffset(14, 14, 6, 6));

            Filter       = Make(fancy, 13, Dim, FontStyle.Normal, TextAnchor.MiddleCenter, null, new RectOffset(8, 8, 6, 6));
            Filter.hover.textColor = Text;
            FilterOn     = Make(fancy, 13, Gold, FontStyle.Bold, TextAnchor.MiddleCenter, null, new RectOffset(8, 8, 6, 6));

            Header       = Make(fancy, 14, Gold, FontStyle.Bold, TextAnchor.MiddleLeft, band, new RectOffset(8, 8, 6, 6));
            HeaderNum    = Make(fancy, 14, Gold, FontStyle.Bold, TextAnchor.MiddleRight, band, new RectOffset(8, 8, 6, 6));
            HeaderNum.wordWrap = true;
            Header.wordWrap = true;
            var headerOnBg = Solid(new Color(1f, 0.74f, 0.36f, 0.20f));
            // The active header keeps its gold text and background on hover.
            HeaderOn     = new GUIStyle(Header)    { normal = { background = headerOnBg, textColor = Gold }, hover = { background = headerOnBg, textColor = Gold } };
            HeaderNumOn  = new GUIStyle(HeaderNum) { normal = { background = headerOnBg, textColor = Gold }, hover = { background = headerOnBg, textColor = Gold } };
            Header.hover.textColor = Text;
            HeaderNum.hover.textColor = Text;

            var searchBg = Solid(new Color(0f, 0f, 0f, 0.45f));
            Search       = Make(fancy, 14, Text, FontStyle.Normal, TextAnchor.MiddleLeft, searchBg, new RectOffset(8, 8, 5, 5));
            Search.focused.background = searchBg;
            Search.focused.textColor = Text;
            Search.clipping = TextClipping.Clip;
            SearchHint   = Make(fancy, 14, Dim, FontStyle.Italic, TextAnchor.MiddleLeft, null, new RectOffset(8, 8, 5, 5));

            Cell         = Make(fancy, 14, Text, FontStyle.Normal, TextAnchor.MiddleLeft, null, new RectOffset(8, 8, 4, 4));
            CellAlt      = Make(fancy, 14, Text, FontStyle.Normal, TextAnchor.MiddleLeft, darker, new RectOffset(8, 8, 4, 4));
            Num          = Make(fancy, 14, Text, FontStyle.Normal, TextAnchor.MiddleRight, null, new RectOffset(8, 8, 4, 4));
            NumAlt       = Make(fancy, 14, Text, FontStyle.Normal, TextAnchor.MiddleRight, darker, new RectOffset(8, 8, 4, 4));

            TotalCell    = Make(fancy, 14, Gold, FontStyle.Bold, TextAnchor.MiddleLeft, totalBg, new RectOffset(8, 8, 5, 5));
            TotalNum     = Make(fancy, 14, Gold, FontStyle.Bold, TextAnchor.MiddleRight, totalBg, new RectOffset(8, 8, 5, 5));

            // Just a hotter number, so the highest value in a row is picked out at a glance.
            var topBg    = Solid(new Color(1f, 0.55f, 0.1f, 0.28f));
            var topTotal = Solid(new Color(1f, 0.55f, 0.1f, 0.40f));
            Top          = Make(fancy, 14, Hot, FontStyle.Bold, TextAnchor.MiddleRight, topBg, new RectOffset(8, 8, 4, 4));
            // The alternate rows share the same highlight, so the top value looks the same on
            // every row.
            TopAlt       = Top;
            TotalTop     = Make(fancy, 14, Hot, FontStyle.Bold, TextAnchor.MiddleRight, topTotal, new RectOffset(8, 8, 5, 5));

            Footer       = Make(fancy, 12, Dim, FontStyle.Normal, TextAnchor.MiddleLeft);
            Empty        = Make(fancy, 15, Dim, FontStyle.Italic, TextAnchor.MiddleCenter);
        }

        private static GUIStyle Make(Font font, int size, Color color, FontStyle style, TextAnchor anchor = TextAnchor.MiddleLeft, Texture2D bg = null, RectOffset padding = null)
        {
            return new GUIStyle
            {
                font = font, fontSize = size, fontStyle = style, alignment = anchor,
                // Clipped, so long text stays inside its cell.
                padding = padding ?? new RectOffset(2, 2, 2, 2), margin = new RectOffset(0, 2, 0, 0), clipping = TextClipping.Clip,
                normal  = { textColor = color, background = bg },
                hover   = { textColor = color, background = bg },
                active  = { textColor = color, background = bg },
            };
        }

        private static Texture2D Solid(Color c)
        {
            // HideAndDontSave keeps the texture out of the scene, and unused-asset clean-ups don't
            // unload it.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
    }
}
