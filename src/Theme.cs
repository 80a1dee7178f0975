/*
 * Shared look for the WinForms views: fixed colours and fonts, factory methods for labels, buttons
 * and single-column layouts that come already styled, and a painter for owner-drawn list rows. All
 * members are static and the fields are read-only, so every view uses the same Font and Color
 * instances.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TriPDF {
// Couleurs, polices et contrôles communs à toutes les vues.
internal static class Theme {
    public static readonly Color Ink = Color.FromArgb(28, 43, 38), Paper = Color.FromArgb(242, 245, 243), Muted = Color.FromArgb(107, 117, 113);
    public static readonly Color Red = Color.FromArgb(190, 45, 40), Green = Color.FromArgb(24, 122, 78), Blush = Color.FromArgb(252, 232, 230), Pale = Color.FromArgb(226, 242, 234);
    // Segoe UI on Windows; Mono falls back to its default sans-serif.
    public static readonly Font Normal = new Font("Segoe UI", 9.75F), Strong = new Font(Normal, FontStyle.Bold), Small = new Font("Segoe UI", 8.25F), Heading = new Font("Segoe UI", 15.75F, FontStyle.Bold);

    public static Label Label(string text) { return Label(text, Normal); }

    public static Label Label(string text, Font font) {
        // The label fills its layout cell, centres its text vertically and ends text that does not
        // fit with an ellipsis.
        return new Label { Text = text, Font = font, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    }

    public static Button Button(string text, bool primary) {
        // UseVisualStyleBackColor is off so that the chosen BackColor is painted. A primary button
        // is green with white text and no border; any other button is white with ink text and a
        // one-pixel muted border.
        var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, Padding = new Padding(12, 4, 12, 4), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        button.BackColor = primary ? Green : Color.White; button.ForeColor = primary ? Color.White : Ink;
        button.FlatAppearance.BorderSize = primary ? 0 : 1; button.FlatAppearance.BorderColor = Muted;
        return button;
    }

    // A row per argument: above 0 an absolute height, 0 a share of the rest.
    public static TableLayoutPanel Stack(params int[] rows) {
        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, Margin = Padding.Empty };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Any value not above 0, negatives included, becomes a 100% row, and several such rows
        // share the leftover space equally. For example, Stack(40, 0, 36) gives a 40-pixel top row
        // and a 36-pixel bottom row, and the middle row takes the rest.
        foreach (var row in rows) stack.RowStyles.Add(row > 0 ? new RowStyle(SizeType.Absolute, row) : new RowStyle(SizeType.Percent, 100));
        return stack;
    }

    // Ligne d'une liste dessinée : fond, barre d'accent, miniature, titre et sous-titre.
    public static void DrawRow(DrawItemEventArgs e, Image thumb, string title, string subtitle, Color back, Color accent) {
        var g = e.Graphics; var row = e.Bounds;
        using (var brush = new SolidBrush(back)) g.FillRectangle(brush, row);
        // The accent bar is 4 pixels wide and inset 4 pixels at the top and bottom.
        using (var brush = new SolidBrush(accent)) g.FillRectangle(brush, row.Left, row.Top + 4, 4, row.Height - 8);
        int left = row.Left + 14;
        if (thumb != null) {
            // Scaled into the row's height, keeping its proportions.
            int height = row.Height - 8, width = thumb.Width * height / thumb.Height;
            g.DrawImage(thumb, left, row.Top + 4, width, height);
            left += width + 12;
        }
        // The title gets the upper half of the row, aligned to its bottom, and the subtitle gets
        // the lower half, aligned to its top, so the two lines meet near the middle.
        var text = new Rectangle(left, row.Top + 6, row.Right - left - 6, row.Height / 2 - 6);
        TextRenderer.DrawText(g, title, Strong, text, Ink, TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
        text.Y = row.Top + row.Height / 2 + 2;
        TextRenderer.DrawText(g, subtitle, Small, text, Muted, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
        if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
    }
}
}
