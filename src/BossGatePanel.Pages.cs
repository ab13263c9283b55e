/*
 * Lays out and paints the panel's page content with IMGUI: the page header (title, intro, notice,
 * status box, table, quick-plan row), one card per setting with its toggle or slider-and-box
 * control, a hand-made slider and scroll bar, and the two kinds of dialog. Sizes are measured in a
 * layout step (PageHeaderHeight, LayoutTable, LayoutCard) that caches heights on the Page, Table
 * or Setting until the width or the shared _version changes. The paint step (DrawPageHeader,
 * DrawTable, DrawCard) only reads those cached values, so each layout call must run before its
 * paint in the same frame. Edits go through SetDraft and the _fieldText/_fieldInvalid state, and
 * every change bumps _version so the caches measure again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BossGate
{
    internal sealed partial class BossGatePanel
    {
        // ---------------------------------------------------------------- the pages
        //
        // Each page's content is measured once per width and version and the heights are kept, so
        // the frame does not measure text again.

        /// <summary>The notice for a player who cannot change the settings right now (null when there is none).</summary>
        private static string Banner()
        {
            // A player who can edit needs no notice; every other case below yields at most one
            // text, checked in this order.
            if (_canEdit) return null;
            // The server refused this player.
            if (_isRemote && _serverAnswer < 0) return null;
            // devcommands off, or a server without the panel: only told to someone who looks like the admin.
            if (!_cheat) return LooksLikeAdmin() ? Tx(Ui_BannerNeedDev) : null;
            // Reached only with the cheat flag on: a remote server whose panel protocol is too
            // old; this is also shown only to someone who looks like the admin, so a plain player
            // sees no notice.
            if (_isRemote && !_serverSupports) return LooksLikeAdmin() ? Tx(Ui_BannerOldServer) : null;
            // Otherwise the rights are still being settled, for example a remote server that has
            // not answered yet or has answered without sending its values.
            return Tx(Ui_BannerChecking);
        }

        /// <summary>
        /// Players without the edit right read IntroViewText, which ResolveTexts sets to IntroText
        /// on pages that have no view paragraph of their own.
        /// </summary>
        private static string PageIntro(Page page)
        {
            return _canEdit ? page.IntroText : page.IntroViewText;
        }

        /// <summary>The height reserved for the quick-plan row.</summary>
        private static float QuickPlanHeight()
        {
            // Label line, button row and the space below, each scaled: 68 at scale 1.
            // PageHeaderHeight adds it and DrawQuickPlan gets a rect this tall, so both use this
            // one call.
            return 20f * _scale + 34f * _scale + 14f * _scale;
        }

        /// <summary>
        /// Height of the page's content above the cards: title, intro, the admin notice (when there is
        /// one), the status box, the table and the quick plan (Days). Measured once per width and version.
        /// </summary>
        private static float PageHeaderHeight(Page page, float width)
        {
            // Cache hit: same width and no change since the last measure (_version is bumped on
            // every draft, rights or value change), so no text is measured again.
            if (page.HeaderWidth == width && page.HeaderVersion == _version) return page.HeaderH;
            page.HeaderWidth = width;
            page.HeaderVersion = _version;

            // Each step below must add exactly what DrawPageHeader advances y by, or the cards
            // drawn under the header overlap it or leave a gap.
            float h = 34f * _scale;  // title
            page.IntroH = HeightOf(PageIntro(page), _sIntro, width);
            h += page.IntroH + 10f * _scale;

            // The notice and box texts are captured here and drawn later by DrawPageHeader and
            // DrawHeader, so they only change when this measure runs again.
            page.BannerText = Banner();
            // A notice takes its text height plus 16 of padding inside its background and 6 below
            // it (22 in all); its text is 24 narrower for the stripe and the inner margin.
            if (page.BannerText != null) { page.BannerH = HeightOf(page.BannerText, _sWarn, width - 24f * _scale); h += page.BannerH + 22f * _scale; }
            string box;
            // _pageBox is filled by Recompute; an empty string counts as no box.
            page.BoxText = _pageBox.TryGetValue(page, out box) && !string.IsNullOrEmpty(box) ? box : null;
            if (page.BoxText != null) { page.BoxH = HeightOf(page.BoxText, _sBox, width - 24f * _scale); h += page.BoxH + 22f * _scale; }
            // LayoutTable runs here so the table's cached Height is ready for DrawPageHeader; a
            // table without rows takes no space.
            if (page.Table != null && page.Table.Rows.Count > 0) { LayoutTable(page.Table, width); h += page.Table.Height + 6f * _scale; }
            // Only the Days page carries the quick-plan row.
            if (page.Id == "Days") h += QuickPlanHeight();

            // 6 more at the bottom as space before the first card.
            page.HeaderH = h + 6f * _scale;
            return page.HeaderH;
        }

        /// <summary>
        /// Paints what PageHeaderHeight measured, reading IntroH, BannerText/BannerH, BoxText/BoxH
        /// and the table sizes it cached; it measures no text itself.
        /// </summary>
        private static void DrawPageHeader(Page page, Rect rect)
        {
            float y = rect.y;
            // The title label is 32 tall inside the 34 the measure reserved.
            Label(new Rect(rect.x, y, rect.width, 32f * _scale), page.TitleText, _sPageTitle);
            y += 34f * _scale;
            float h = page.IntroH;
            Label(new Rect(rect.x, y, rect.width, h), PageIntro(page), _sIntro);
            y += h + 10f * _scale;
            if (page.BannerText != null)
            {
                h = page.BannerH;
                // The background is 16 taller than the text: 8 padding above and below, matching
                // the text placed 8 down inside it.
                var note = new Rect(rect.x, y, rect.width, h + 16f * _scale);
                Fill(note, _texBox);
                // The 4 wide left stripe is orange for the notice and gold for the status box,
                // which tells the two apart.
                Fill(new Rect(note.x, note.y, 4f * _scale, note.height), _texOrange);
                Label(new Rect(note.x + 14f * _scale, note.y + 8f * _scale, rect.width - 24f * _scale, h), page.BannerText, _sWarn);
                y += note.height + 6f * _scale;
            }
            if (page.BoxText != null)
            {
                h = page.BoxH;
                var box = new Rect(rect.x, y, rect.width, h + 16f * _scale);
                Fill(box, _texBox);
                Fill(new Rect(box.x, box.y, 4f * _scale, box.height), _texGold);
                Label(new Rect(box.x + 14f * _scale, box.y + 8f * _scale, rect.width - 24f * _scale, h), page.BoxText, _sBox);
                y += box.height + 6f * _scale;
            }
            if (page.Table != null && page.Table.Rows.Count > 0)
            {
                DrawTable(page.Table, new Rect(rect.x, y, rect.width, page.Table.Height));
                y += page.Table.Height + 6f * _scale;
            }
            // Same rule as the measure: only the Days page, in a rect exactly QuickPlanHeight
            // tall.
            if (page.Id == "Days") DrawQuickPlan(new Rect(rect.x, y, rect.width, QuickPlanHeight()));
        }

        /// <summary>
        /// One button per spacing in days and a clear button, left to right on one row; each press
        /// calls QuickPlan, which only fills the draft.
        /// </summary>
        private static void DrawQuickPlan(Rect rect)
        {
            Label(new Rect(rect.x, rect.y, rect.width, 20f * _scale), Tx(Ui_QuickPlan), _sMeta);
            float x = rect.x, y = rect.y + 22f * _scale, buttonH = 30f * _scale, gap = 8f * _scale;
            // The buttons stay visible but disabled while the player cannot edit or a request is
            // waiting (CanEdit).
            bool can = CanEdit();
            // Each button is as wide as its label.
            foreach (int every in new[] { 5, 10, 20, 30 })
            {
                // {N} is replaced by the spacing, for example 10 in the label for ten days between
                // bosses.
                var label = Tx(Ui_Every).Replace("{N}", Num(every));
                // Width is the measured label plus 12 of padding on each side, so a longer
                // translation widens the button instead of being cut.
                float w = Measure(label, _sBtnText).x + 24f * _scale;
                if (Button(new Rect(x, y, w, buttonH), label, 0, can, true)) QuickPlan(every);
                x += w + gap;
            }
            var clear = Tx(Ui_ClearDays);
            float cw = Measure(clear, _sBtnText).x + 24f * _scale;
            // QuickPlan(0) drafts 0 for every boss, clamped to each setting's range.
            if (Button(new Rect(x, y, cw, buttonH), clear, 0, can, true)) QuickPlan(0);
        }

        /// <summary>
        /// Measures a table once per width and version: the column widths are fractions of the table,
        /// and each row is as tall as its tallest cell.
        /// </summary>
        private static void LayoutTable(Table t, float width)
        {
            // Same cache rule as the page header: measured again only for a new width or _version;
            // ComputeExamples also sets Version to -1 after rebuilding the rows.
            if (t.Width == width && t.Version == _version) return;
            t.Width = width;
            t.Version = _version;
            float pad = 14f * _scale;
            // Example at scale 1: a 600 wide table has 572 inside, so a 0.28 column is about 160
            // wide; minus the 8 gap and, in the first column, 32 for the icon and its margin,
            // about 120 remain for text.
            float innerW = width - pad * 2f;
            float dotW = 26f * _scale;   // the icon in the first column
            // The head is at least 4 tall, then as tall as its tallest wrapped column head.
            t.HeadH = 4f * _scale;
            int i;
            // Columns beyond Cols are ignored in the head and in the rows, so a short Cols array
            // just leaves cells out.
            for (i = 0; i < t.Head.Length && i < t.Cols.Length; i++)
                t.HeadH = Mathf.Max(t.HeadH, HeightOf(t.Head[i], _sHead, innerW * t.Cols[i] - 8f * _scale));
            t.HeadH += 8f * _scale;  // space above and below the header line
            // New arrays on each measure, sized to the current row count, so DrawTable reads
            // heights measured together.
            t.RowH = new float[t.Rows.Count];
            t.CellH = new float[t.Rows.Count][];
            // Running total: 10 above the head, then the head, the rows and 8 below.
            float h = 10f * _scale + t.HeadH;
            for (int r = 0; r < t.Rows.Count; r++)
            {
                // A row is at least 30 tall, room for the 26 icon; longer text wraps and makes the
                // row taller.
                float rowMin = 30f * _scale;
                var row = t.Rows[r];
                t.CellH[r] = new float[row.Length];
                for (i = 0; i < row.Length && i < t.Cols.Length; i++)
                {
                    // The first column's text starts after the 26 icon and a 6 gap, so its width
                    // is 32 smaller.
                    float textW = innerW * t.Cols[i] - 8f * _scale - (i == 0 ? dotW + 6f * _scale : 0f);
                    t.CellH[r][i] = HeightOf(row[i], _sCell, textW);
                    rowMin = Mathf.Max(rowMin, t.CellH[r][i] + 8f * _scale);  // words wrap: no row overlap
                }
                t.RowH[r] = rowMin;
                h += rowMin;
            }
            t.Height = h + 8f * _scale;
        }

        /// <summary>Head, icon in the first column and striped rows; the sizes come from LayoutTable.</summary>
        private static void DrawTable(Table t, Rect rect)
        {
            // Paints with the sizes LayoutTable cached (HeadH, RowH, CellH), so LayoutTable must
            // have run for this width first, which PageHeaderHeight does.
            Fill(rect, _texBox);
            Fill(new Rect(rect.x, rect.y, 4f * _scale, rect.height), _texGold);
            float pad = 14f * _scale;
            float innerW = rect.width - pad * 2f;
            float dotW = 26f * _scale;   // the icon in the first column
            float y = rect.y + 8f * _scale;
            float x = rect.x + pad;
            int i;
            for (i = 0; i < t.Head.Length && i < t.Cols.Length; i++)
            {
                float colW = innerW * t.Cols[i];
                // Head cells are bold through a rich-text tag; the width keeps the 8 gap used when
                // they were measured.
                Label(new Rect(x, y, colW - 8f * _scale, t.HeadH), "<b>" + t.Head[i] + "</b>", _sHead);
                x += colW;
            }
            y += t.HeadH;
            // A line under the head, 3 above the first row, at least one pixel thick.
            Fill(new Rect(rect.x + pad, y - 3f * _scale, innerW, Mathf.Max(1f, _scale)), _texLine);

            // Stops at the shortest of Rows and the measured arrays, so a row added after the last
            // measure is never drawn without a height.
            for (int r = 0; r < t.Rows.Count && r < t.RowH.Length && r < t.CellH.Length; r++)
            {
                float rowH = t.RowH[r];
                // Every second row (index 1, 3, ...) gets a faint light band slightly wider than
                // the columns.
                if (r % 2 == 1) Fill(new Rect(rect.x + pad - 4f * _scale, y, innerW + 8f * _scale, rowH), _texRowHover);
                x = rect.x + pad;
                var row = t.Rows[r];
                for (i = 0; i < row.Length && i < t.Cols.Length; i++)
                {
                    float colW = innerW * t.Cols[i];
                    float textX = x, textW = colW - 8f * _scale;
                    if (i == 0)
                    {
                        // A row without a matching icon entry passes null, which IconOrUnknown
                        // draws as a question-mark square.
                        var sprite = r < t.Icons.Count ? t.Icons[r] : null;
                        // The icon is centered vertically in the row: (rowH - 26) / 2 below its
                        // top.
                        IconOrUnknown(new Rect(x, y + (rowH - dotW) * 0.5f, dotW, dotW), sprite);
                        textX += dotW + 6f * _scale;
                        textW -= dotW + 6f * _scale;
                    }
                    float cellH = i < t.CellH[r].Length ? t.CellH[r][i] : 0f;
                    // Cell text is centered vertically in its row; Max(0, ...) keeps it from
                    // rising above the row when the cell is the tallest.
                    Label(new Rect(textX, y + Mathf.Max(0f, (rowH - cellH) * 0.5f), textW, cellH), row[i], _sCell);
                    x += colW;
                }
                y += rowH;
            }
        }

        // ---------------------------------------------------------------- controls on setting cards

        private static float ControlWidth(Setting s)
        {
            // One toggle button, or a slider with a number box.
            return s.Kind == Kind.Toggle ? 110f * _scale : 330f * _scale;
        }

        /// <summary>
        /// A day control is 50 tall to fit the 28 slider row plus the no-day-limit line DrawNumber
        /// may put 2 below it (18 tall); a toggle needs 32.
        /// </summary>
        private static float ControlHeight(Setting s)
        {
            return s.Kind == Kind.Day ? 50f * _scale : 32f * _scale;
        }

        /// <summary>
        /// The meta line: the default value as FormatValue writes it and, for day settings only,
        /// the allowed range from Min to Max.
        /// </summary>
        private static string MetaText(Setting s)
        {
            string line = Tx(Ui_Default).Replace("{Value}", FormatValue(s, s.Entry.DefaultValue));
            if (s.Kind == Kind.Day) line += "   ·   " + Tx(Ui_Range).Replace("{Min}", Num((int)s.Min)).Replace("{Max}", Num((int)s.Max));
            return line;
        }

        /// <summary>
        /// Prefixes the alert text with its bold label; the level picks this label here and the
        /// color in AlertStyle.
        /// </summary>
        private static string AlertText(Alert alert)
        {
            string label = alert.Level == AlertLevel.Error ? Tx(Ui_LabelError) :
                alert.Level == AlertLevel.Warning ? Tx(Ui_LabelWarning) : Tx(Ui_LabelNoEffect);
            return "<b>" + label + "</b> " + alert.Text;
        }

        /// <summary>
        /// Error red, warning orange, otherwise the grey no-effect style, matching the labels
        /// AlertText uses.
        /// </summary>
        private static GUIStyle AlertStyle(Alert alert)
        {
            return alert.Level == AlertLevel.Error ? _sError : (alert.Level == AlertLevel.Warning ? _sWarn : _sNoEffect);
        }

        /// <summary>Width the two little buttons at the meta line share.</summary>
        private static float SmallButtonWidth()
        {
            // At least 90 wide, or the wider of the two labels plus 20, so both buttons share one
            // width; LayoutCard and DrawCard both call it, so the meta line width agrees between
            // measure and paint.
            return Mathf.Max(90f * _scale, Mathf.Max(Measure(Tx(Ui_ToDefault), _sBtnText).x,
                                                     Measure(Tx(Ui_Undo), _sBtnText).x) + 20f * _scale);
        }

        /// <summary>Space the name is shifted right by (the boss's icon on the Days page).</summary>
        private static float NameIndent(Setting s)
        {
            // The icon sits to the left of the name; the name starts after it.
            return s.Boss != null ? 38f * _scale : 0f;
        }

        /// <summary>
        /// Lays out one setting card (name, key, description, control, meta line, example, alerts),
        /// measured once per width and version.
        /// </summary>
        private static void LayoutCard(Setting s, float width)
        {
            // The card is measured again only for a new width or _version; ResolveTexts and
            // EnsureStyles force it by setting LayoutWidth to -1.
            if (s.LayoutWidth == width && s.LayoutVersion == _version) return;
            s.LayoutWidth = width;
            s.LayoutVersion = _version;

            float pad = 14f * _scale;
            float controlW = ControlWidth(s);
            // Width left of the control: a day card 800 wide at scale 1 leaves 800 - 28 - 330 - 18
            // = 424 for the name and description.
            float textW = width - pad * 2f - controlW - 18f * _scale;

            // Rich-text tags are built once here.
            s.NameCache = "<b>" + s.NameText + "</b>";
            var key = s.KeyText;
            // The changed marker is baked into the cached key line, so it only updates when
            // _version changes; SetDraft and Undo both bump it.
            if (IsChanged(s)) key = "<color=#FFB81A>" + Tx(Ui_Changed) + "</color>   " + key;
            s.KeyCache = key;
            s.MetaCache = MetaText(s);

            float nameW = textW - NameIndent(s);
            float y = pad;
            // The name is at least 22 tall and loses the boss icon's indent from its width.
            s.NameH = Mathf.Max(22f * _scale, HeightOf(s.NameCache, _sName, nameW));
            // Below the name come a 1 gap and the 16 tall key line; the description starts 3
            // further down.
            y += s.NameH + 1f * _scale + 16f * _scale;  // name + [key] line
            // The boss's icon keeps the top of the card at least as tall as the icon.
            if (NameIndent(s) > 0f) y = Mathf.Max(y, pad + 34f * _scale);
            s.DescY = y + 3f * _scale;
            s.DescH = HeightOf(s.DescText, _sDesc, textW);
            y = s.DescY + s.DescH;
            // The meta line cannot start above the control's bottom, so a short description on a
            // day card still leaves room for the 50 tall slider block.
            y = Mathf.Max(y, pad + ControlHeight(s));  // the row with the control

            s.MetaY = y + 6f * _scale;
            // The meta text wraps in the width left of the two small buttons and a 16 gap; the row
            // is at least 24 tall.
            s.MetaH = Mathf.Max(24f * _scale, HeightOf(s.MetaCache, _sMeta, width - pad * 2f - SmallButtonWidth() * 2f - 16f * _scale) + 6f * _scale);
            y = s.MetaY + s.MetaH;
            string example;
            // An example exists only when ComputeExamples produced one for this setting; otherwise
            // no space is kept for it.
            if (_examples.TryGetValue(s, out example))
            {
                s.ExampleCache = "<b>" + Tx(Ui_LabelExample) + "</b> " + example;
                s.ExampleY = y + 6f * _scale;
                s.ExampleH = HeightOf(s.ExampleCache, _sExample, width - pad * 2f);
                y = s.ExampleY + s.ExampleH;
            }
            else
            {
                s.ExampleCache = null;
                s.ExampleH = 0f;
            }
            List<Alert> alerts;
            // Each alert is measured at the full inner width with the style of its level, 3 apart
            // and with 6 more after the last; the texts are cached for DrawCard.
            if (_alerts.TryGetValue(s, out alerts) && alerts.Count > 0)
            {
                s.AlertsY = y + 6f * _scale;
                s.AlertH = new float[alerts.Count];
                s.AlertCache = new string[alerts.Count];
                for (int i = 0; i < alerts.Count; i++)
                {
                    s.AlertCache[i] = AlertText(alerts[i]);
                    s.AlertH[i] = HeightOf(s.AlertCache[i], AlertStyle(alerts[i]), width - pad * 2f);
                    y += s.AlertH[i] + 3f * _scale;
                }
                y += 6f * _scale;
            }
            else
            {
                // Empty arrays rather than null, so DrawCard's length checks need no null test.
                s.AlertH = new float[0];
                s.AlertCache = new string[0];
            }
            // Bottom padding equal to the top one.
            s.Height = y + pad;
        }

        /// <summary>
        /// Paints one card at the positions LayoutCard cached for this setting; LayoutCard must
        /// have run for the same width first, as DrawContent does.
        /// </summary>
        private static void DrawCard(Setting s, Rect rect)
        {
            bool changed = IsChanged(s);
            bool noEffect = HasNoEffect(s);
            List<Alert> alerts;
            _alerts.TryGetValue(s, out alerts);
            // The worst alert level on this setting picks the stripe color below.
            int level = 0;  // 2 = error, 1 = warning
            if (alerts != null)
                foreach (var alert in alerts)
                {
                    if (alert.Level == AlertLevel.Error) level = 2;
                    else if (alert.Level == AlertLevel.Warning && level < 1) level = 1;
                }
            Fill(rect, _texCard);
            // Stripe priority: error red, then changed gold, then warning orange, then no-effect
            // grey; a card with none of these has no stripe.
            var stripe = level == 2 ? _texRed : (changed ? _texGold : (level == 1 ? _texOrange : (noEffect ? _texGrey : null)));
            if (stripe != null) Fill(new Rect(rect.x, rect.y, 4f * _scale, rect.height), stripe);
            var color = GUI.color;
            // A setting with no effect right now is drawn at 60% opacity; the color is restored
            // before the alerts, so they stay fully visible.
            if (noEffect) GUI.color = new Color(color.r, color.g, color.b, color.a * 0.6f);

            float pad = 14f * _scale;
            float controlW = ControlWidth(s);
            float textW = rect.width - pad * 2f - controlW - 18f * _scale;
            float x = rect.x + pad;
            float nameIndent = NameIndent(s);

            // The boss icon fills the space NameIndent keeps free (32 wide inside a 38 indent).
            if (s.Boss != null) IconOrUnknown(new Rect(x, rect.y + pad - 2f * _scale, 32f * _scale, 32f * _scale), BossIcon(s.Boss));

            Label(new Rect(x + nameIndent, rect.y + pad, textW - nameIndent, s.NameH), s.NameCache, _sName);
            Label(new Rect(x + nameIndent, rect.y + pad + s.NameH + 1f * _scale, textW - nameIndent, 16f * _scale), s.KeyCache, _sKey);
            Label(new Rect(x, rect.y + s.DescY, textW, s.DescH), s.DescText, _sDesc);

            bool guiOn = GUI.enabled;
            bool canEdit = CanEdit();
            // Controls below are disabled when the player cannot edit or a request is pending;
            // Button also keeps any outer disable, such as the dialog's.
            GUI.enabled = guiOn && canEdit;
            // The control sits at the card's top right, ControlWidth wide.
            var control = new Rect(rect.xMax - pad - controlW, rect.y + pad, controlW, ControlHeight(s));
            object shown = Shown(s);
            if (s.Kind == Kind.Toggle)
            {
                // A shown value that is not a bool counts as off.
                bool on = shown is bool && (bool)shown;
                // The toggle is 100 wide at the control's right edge; kind 2 or 3 gives the on or
                // off colors, and a press drafts the opposite value.
                if (Button(new Rect(control.xMax - 100f * _scale, control.y, 100f * _scale, 30f * _scale), on ? Tx(Ui_On) : Tx(Ui_Off), on ? 2 : 3, true))
                    SetDraft(s, !on);
            }
            else DrawNumber(s, control, shown);

            // Two little buttons at the meta line's right end: back to the default value, or (only for
            // changed settings) back to the current value.
            float smallW = SmallButtonWidth();
            float smallH = 22f * _scale;
            float smallX = rect.xMax - pad - smallW;
            float smallY = rect.y + s.MetaY;
            // Default is disabled when the shown value already equals the entry's default.
            if (Button(new Rect(smallX, smallY, smallW, smallH), Tx(Ui_ToDefault), 0,
                       canEdit && !SameValue(shown, s.Entry.DefaultValue), true))
            {
                // Typed text is dropped and keyboard focus cleared, so the number box shows the
                // new draft instead of the old text.
                SetDraft(s, s.Entry.DefaultValue);
                _fieldText.Remove(s);
                _fieldInvalid.Remove(s);
                GUIUtility.keyboardControl = 0;
            }
            // Undo sits left of Default; smallX now holds its left edge, which also bounds the
            // meta line.
            smallX -= smallW + 8f * _scale;
            // Undo is only visible on a changed setting, but its hit button is still placed,
            // keeping control ids stable.
            if (Button(new Rect(smallX, smallY, smallW, smallH), Tx(Ui_Undo), 0,
                       canEdit && changed, changed))
            {
                // The draft is removed directly rather than through SetDraft, so _version is
                // bumped here to refresh caches and counts.
                _draft.Remove(s);
                _fieldText.Remove(s);
                _fieldInvalid.Remove(s);
                GUIUtility.keyboardControl = 0;
                _version++;
            }
            GUI.enabled = guiOn;

            // The meta line keeps away from the little buttons.
            Label(new Rect(x, smallY + 3f * _scale, smallX - x - 8f * _scale, s.MetaH), s.MetaCache, _sMeta);
            if (s.ExampleH > 0f && s.ExampleCache != null)
                Label(new Rect(x, rect.y + s.ExampleY, rect.width - pad * 2f, s.ExampleH), s.ExampleCache, _sExample);
            GUI.color = color;

            // Alerts are painted only when the counts LayoutCard cached match the current list;
            // otherwise they wait for the next layout.
            if (alerts != null && s.AlertH.Length == alerts.Count && s.AlertCache.Length == alerts.Count)
            {
                float ay = rect.y + s.AlertsY;
                for (int i = 0; i < alerts.Count; i++)
                {
                    Label(new Rect(x, ay, rect.width - pad * 2f, s.AlertH[i]), s.AlertCache[i], AlertStyle(alerts[i]));
                    ay += s.AlertH[i] + 3f * _scale;
                }
            }
        }

        /// <summary>
        /// The day control: a slider up to SliderMax and a text box taking any whole number from
        /// Min to Max, both writing the draft through SetDraft.
        /// </summary>
        private static void DrawNumber(Setting s, Rect control, object value)
        {
            // A shown value that is not an int counts as 0.
            int number = value is int ? (int)value : 0;
            float boxW = 76f * _scale, boxH = 28f * _scale;
            var sliderRect = new Rect(control.x, control.y, control.width - boxW - 12f * _scale, boxH);
            // With SliderMax 300, a draft of 450 puts the knob at the end while the box still
            // shows 450.
            float left = Mathf.Min(number, s.SliderMax);
            float dragged = Slider(sliderRect, left, s.Min, s.SliderMax);
            // Only a real drag changes the value, so a 450 draft is not pulled down to 300 just by
            // drawing the slider.
            if (dragged != left)
            {
                // The dragged float is rounded to a whole day and clamped, e.g. 74.6 becomes 75.
                int rounded = Mathf.Clamp(Mathf.RoundToInt(dragged), (int)s.Min, (int)s.Max);
                // Dragging overrides any text typed in the box.
                if (rounded != number) { _fieldText.Remove(s); _fieldInvalid.Remove(s); SetDraft(s, rounded); }
            }
            var boxRect = new Rect(sliderRect.xMax + 8f * _scale, control.y, boxW, boxH);
            // While the box is focused it keeps showing what was typed, so a half-typed number is
            // not replaced by the draft value.
            string text;
            // The typed text is shown only while this setting's box has focus and text exists;
            // otherwise the number itself.
            if (!ReferenceEquals(_focusedField, s) || !_fieldText.TryGetValue(s, out text)) text = Num(number);
            // Naming the control lets TrackFocus map the focused control back to this setting
            // through _byFieldName.
            GUI.SetNextControlName(s.FieldName);
            string typed = GUI.TextField(boxRect, text, 6, _sField);
            if (!string.Equals(typed, text, StringComparison.Ordinal))
            {
                object startValue;
                bool hadDraft = _draft.TryGetValue(s, out startValue);
                // On the first keystroke of an edit, the draft state before typing is saved so
                // LeaveField can restore it if focus leaves with an invalid number.
                if (!_fieldText.ContainsKey(s))
                {
                    _focusStartHad = hadDraft;
                    _focusStartValue = startValue;
                }
                _fieldText[s] = typed;
                int parsed;
                // Parsed with the invariant culture after trimming spaces, and applied only inside
                // Min..Max: with Max 9999 the text 10000 stays invalid and nothing is drafted.
                if (int.TryParse(typed.Trim(), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out parsed) &&
                    parsed >= s.Min && parsed <= s.Max)
                {
                    _fieldInvalid.Remove(s);
                    SetDraft(s, parsed);
                }
                else
                {
                    // Not a number yet, empty, or out of range: nothing is applied, and an error is
                    // shown until the number is in range.
                    _fieldInvalid.Add(s);
                }
                // Bumped in both cases, so alerts and the error count follow the invalid flag at
                // once.
                _version++;
            }
            // 0 means no day limit, said under the control.
            if (number == 0)
                Label(new Rect(control.x, control.y + boxH + 2f * _scale, control.width, 18f * _scale), "<i>" + Tx(Ui_NoDayLimit) + "</i>", _sBadge);
        }

        // ---------------------------------------------------------------- the slider (interaction in Event, visual in Repaint)

        private static float Slider(Rect rect, float value, float min, float max)
        {
            // The id is taken on every event, so this slider keeps the same id in every pass of a
            // frame.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var ev = Event.current;
            // A zero range (min equals max) leaves the slider inert and draws the knob at the
            // start.
            float range = max - min;
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A left click inside starts a drag: this control becomes hot and then gets
                    // the drag and release events even outside its rect.
                    if (GUI.enabled && ev.button == 0 && rect.Contains(ev.mousePosition) && range > 0f)
                    {
                        GUIUtility.hotControl = id;
                        GUIUtility.keyboardControl = 0;  // clicking the slider leaves any number box
                        // Mouse to value: rect.x 100, width 200, mouse at 150 and a range of 0 to
                        // 300 give 0.25 of 300, so 75.
                        value = min + Mathf.Clamp01((ev.mousePosition.x - rect.x) / rect.width) * range;
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id && range > 0f)
                    {
                        value = min + Mathf.Clamp01((ev.mousePosition.x - rect.x) / rect.width) * range;
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Releasing the button ends the drag.
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; ev.Use(); }
                    break;
                case EventType.Repaint:
                    // Repaint only: the track, the filled part up to the value and a knob centered
                    // on it; a disabled slider is drawn at 45% opacity.
                    float t = range > 0f ? Mathf.Clamp01((value - min) / range) : 0f;
                    float barH = Mathf.Max(3f, 6f * _scale);
                    var track = new Rect(rect.x, rect.y + (rect.height - barH) * 0.5f, rect.width, barH);
                    var color = GUI.color;
                    if (!GUI.enabled) GUI.color = new Color(color.r, color.g, color.b, color.a * 0.45f);
                    GUI.DrawTexture(track, _texTrack);
                    GUI.DrawTexture(new Rect(track.x, track.y, track.width * t, track.height), _texFill);
                    float knob = Mathf.Max(6f, 12f * _scale);
                    float knobH = rect.height * 0.75f;
                    // The knob is highlighted while dragged or hovered.
                    bool hot = GUIUtility.hotControl == id || (GUI.enabled && rect.Contains(ev.mousePosition));
                    GUI.DrawTexture(new Rect(track.x + track.width * t - knob * 0.5f, rect.y + (rect.height - knobH) * 0.5f, knob, knobH), hot ? _texKnobHot : _texKnob);
                    GUI.color = color;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Paints and handles a vertical scroll bar at the view's right edge and writes _scroll
        /// directly; DrawContent passes maxScroll and sets _contentHeight first.
        /// </summary>
        private static void ScrollBar(Rect view, float barW, float maxScroll)
        {
            var ev = Event.current;
            // The id is taken before the early return, so controls created after it get the same
            // ids whether or not the bar is shown.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            if (maxScroll <= 0f) return;
            var track = new Rect(view.xMax - barW, view.y, barW, view.height);
            Fill(track, _texChip);
            // Thumb height is the visible share of the content, at least 30: a 500 view over 2000
            // of content gives 125.
            float thumbH = Mathf.Max(30f * _scale, view.height * view.height / _contentHeight);
            // The thumb travels the track minus its own height, so at _scroll = maxScroll its
            // bottom meets the track's bottom.
            float thumbY = track.y + (track.height - thumbH) * (_scroll / maxScroll);
            var thumb = new Rect(track.x, thumbY, barW, thumbH);
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (GUI.enabled && ev.button == 0 && track.Contains(ev.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        // Grabbing the thumb keeps the grab offset so it does not jump; a click
                        // elsewhere on the track centers the thumb on the mouse at the next drag.
                        _thumbGrab = thumb.Contains(ev.mousePosition) ? ev.mousePosition.y - thumbY : thumbH * 0.5f;
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        // Mouse back to scroll: the thumb top's offset over its travel (at least
                        // 1, so never a division by 0), clamped to 0..1 of maxScroll.
                        float t2 = (ev.mousePosition.y - _thumbGrab - track.y) / Mathf.Max(1f, track.height - thumbH);
                        _scroll = Mathf.Clamp01(t2) * maxScroll;
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; ev.Use(); }
                    break;
                case EventType.Repaint:
                    Fill(thumb, GUIUtility.hotControl == id ? _texKnobHot : _texFill);
                    break;
            }
        }

        /// <summary>A centered dialog frame, kept inside the panel.</summary>
        private static Rect Dialog(Rect panel, float width, float height)
        {
            // The requested size is shrunk to leave 20 on each side of the panel, then centered in
            // it.
            width = Mathf.Min(width, panel.width - 40f * _scale);
            height = Mathf.Min(height, panel.height - 40f * _scale);
            var rect = new Rect(panel.x + (panel.width - width) * 0.5f, panel.y + (panel.height - height) * 0.5f, width, height);
            Fill(rect, _texBg);
            Frame(rect, Mathf.Max(1f, 2f * _scale), _texLine);
            return rect;
        }

        /// <summary>
        /// A two-button dialog: on yes, kind 1 closes the panel and kind 2 reloads the .cfg; no
        /// only closes the dialog.
        /// </summary>
        private static void DrawDialog(Rect panel, string title, string text, string yes, string no, int kind)
        {
            float w = 600f * _scale, inner = w - 48f * _scale;
            var body = HeightOf(text, _sDesc, inner);
            // Height: 150 for the title, margins and buttons plus the measured body text.
            var rect = Dialog(panel, w, 150f * _scale + body);
            float x = rect.x + 24f * _scale;
            Label(new Rect(x, rect.y + 18f * _scale, inner, 30f * _scale), title, _sPageTitle);
            Label(new Rect(x, rect.y + 58f * _scale, inner, body), text, _sDesc);
            float buttonH = 34f * _scale, buttonY = rect.yMax - buttonH - 18f * _scale;
            float yesW = Mathf.Max(150f * _scale, Measure(yes, _sBtnText).x + 30f * _scale);
            float noW = Mathf.Max(130f * _scale, Measure(no, _sBtnText).x + 30f * _scale);
            // The yes button is primary (kind 1) at the right; no sits to its left.
            if (Button(new Rect(rect.xMax - 24f * _scale - yesW, buttonY, yesW, buttonH), yes, 1, true))
            {
                // kind: 1 discard and close, 2 reload. The save dialog lists its changes, so it has
                // its own painter (DrawConfirm).
                _overlay = Overlay.None;
                // The overlay is cleared first, so the dialog is gone even when Close or DoReload
                // returns early.
                if (kind == 1) Close();
                else if (kind == 2) DoReload();
                // Returning skips the no button in the event that already acted.
                return;
            }
            if (Button(new Rect(rect.xMax - 24f * _scale - yesW - 10f * _scale - noW, buttonY, noW, buttonH), no, 0, true))
                _overlay = Overlay.None;
        }

        /// <summary>
        /// The save confirmation: one row per setting that would change, as page, name, current
        /// value and new value, then the effect note and Save / Back.
        /// </summary>
        private static void DrawConfirm(Rect panel)
        {
            float w = 760f * _scale, inner = w - 48f * _scale;
            var lines = new List<string>();
            foreach (var s in ChangedSettings())
            {
                string page = s.Page != null ? s.Page.TitleText + " · " : "";
                // Current(s) is the live value and Shown(s) the draft, both written by
                // FormatValue.
                lines.Add("<b>" + page + s.NameText + "</b>:  " + FormatValue(s, Current(s)) + "  <color=#FFB81A>»</color>  " + FormatValue(s, Shown(s)));
            }
            if (lines.Count == 0) { _overlay = Overlay.None; return; }  // nothing left to save

            // Under the list: where the settings take effect and, only when there are any, how many
            // warnings the save keeps.
            var notes = new List<string>();
            notes.Add(_isRemote ? Tx(Ui_ConfirmServer) : Tx(Ui_ConfirmWorld));
            // The warning note only appears when Recompute counted warnings.
            if (_warningCount > 0) notes.Add(Tx(Ui_ConfirmWarnings).Replace("{Count}", Num(_warningCount)));
            string info = string.Join("\n", notes.ToArray());

            var rowH = new float[lines.Count];
            float listH = 0f;
            // Each row is measured at the list width (16 narrower for margins) plus 4 spacing;
            // listH is their sum.
            for (int i = 0; i < lines.Count; i++) { rowH[i] = HeightOf(lines[i], _sDesc, inner - 16f * _scale) + 4f * _scale; listH += rowH[i]; }
            var note = HeightOf(info, _sMeta, inner);
            // The list view is as tall as its rows but at most 55% of the panel height; beyond
            // that it scrolls.
            float viewH = Mathf.Min(listH, panel.height * 0.55f);
            // Dialog height: 170 for the title, gaps and buttons, plus the list view and the note.
            var rect = Dialog(panel, w, 170f * _scale + viewH + note);
            float x = rect.x + 24f * _scale;
            Label(new Rect(x, rect.y + 18f * _scale, inner, 30f * _scale), Tx(Ui_ConfirmTitle), _sPageTitle);
            // The changed values live in a scrollable view.
            var view = new Rect(x, rect.y + 58f * _scale, inner, viewH);
            Fill(view, _texCard);
            var ev = Event.current;
            if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition))
            {
                // Wheel steps of 24 per delta unit, clamped so the last row can reach the bottom
                // and no further: listH 600 over viewH 400 allows 0 to 200.
                _confirmScroll = Mathf.Clamp(_confirmScroll + ev.delta.y * 24f * _scale, 0f, Mathf.Max(0f, listH - viewH));
                ev.Use();
            }
            // The group clips the rows to the view and makes positions relative to it; the finally
            // keeps Begin and End balanced if a label throws.
            GUI.BeginGroup(view);
            try
            {
                float ly = -_confirmScroll;
                for (int i = 0; i < lines.Count; i++)
                {
                    Label(new Rect(8f * _scale, ly + 2f * _scale, inner - 16f * _scale, rowH[i]), lines[i], _sDesc);
                    ly += rowH[i];
                }
            }
            finally { GUI.EndGroup(); }
            Label(new Rect(x, view.yMax + 10f * _scale, inner, note), info, _sMeta);
            float buttonH = 34f * _scale, buttonY = rect.yMax - buttonH - 18f * _scale;
            float saveW = Mathf.Max(150f * _scale, Measure(Tx(Ui_ConfirmSave), _sBtnText).x + 30f * _scale);
            float noW = Mathf.Max(130f * _scale, Measure(Tx(Ui_Back), _sBtnText).x + 30f * _scale);
            // Save is disabled while a request is pending; pressing it closes the dialog, releases
            // input focus and calls DoSave, which checks for errors again.
            if (Button(new Rect(rect.xMax - 24f * _scale - saveW, buttonY, saveW, buttonH), Tx(Ui_ConfirmSave), 1, _pendingId == 0, true))
            {
                _overlay = Overlay.None;
                ResetInputFocus();
                DoSave();
                return;
            }
            if (Button(new Rect(rect.xMax - 24f * _scale - saveW - 10f * _scale - noW, buttonY, noW, buttonH), Tx(Ui_Back), 0, true))
                _overlay = Overlay.None;
        }
    }
}
