/*
 * Draws a clickable status panel for the connection phase: a glyph tinted with the accent colour,
 * a title, a status line, a progress strip and an optional details line. SetPhase drives
 * everything: it updates the elapsed-time clock, the accessibility text and whether the animation
 * timer runs. While the timer runs, each tick advances `frame` and repaints, and OnPaint derives
 * the pulse and the moving strip from `frame`.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BadassVpn {
    public sealed class ConnectionMotion : Control {
        /// <summary>
        /// Each tick adds 0.033 to frame, so frame tracks roughly seconds at about 30 repaints per
        /// second.
        /// </summary>
        readonly Timer animation = new Timer { Interval = 33 };
        readonly Stopwatch elapsed = new Stopwatch();
        Image glyph;
        bool details;
        float frame;
        ConnectionVisual phase;
        public ConnectionVisual Phase { get { return phase; } }
        public ConnectionMotion() {
            DoubleBuffered = true; BackColor = Color.FromArgb(38, 38, 38); ForeColor = Color.White;
            Height = 156; Cursor = Cursors.Hand;
            SetStyle(ControlStyles.ResizeRedraw, true);
            using (var stream = typeof(ConnectionMotion).Assembly.GetManifestResourceStream("BadassB.png"))
            using (var source = Image.FromStream(stream))
                glyph = new Bitmap(source);
            animation.Tick += (s, e) => { frame += 0.033F; Invalidate(); };
            Click += (s, e) => { details = !details; Invalidate(); };
            AccessibleName = "Состояние подключения BADASS VPN"; AccessibleRole = AccessibleRole.StatusBar;
        }
        public void SetPhase(ConnectionVisual value) {
            // Repeating the current phase returns early, so it neither restarts the clock nor
            // resets the animation.
            if (phase == value) { return; }
            phase = value;
            // Starting restarts the clock; Waiting keeps it running from Starting, so elapsed
            // seconds cover both phases. Connected and Hidden clear it, so a later wait starts
            // at 0.
            if (value == ConnectionVisual.Starting) { frame = 0; elapsed.Restart(); }
            else if (value == ConnectionVisual.Waiting && !elapsed.IsRunning) { elapsed.Start(); }
            else if (value == ConnectionVisual.Hidden || value == ConnectionVisual.Connected) { elapsed.Reset(); }
            AccessibleDescription = Title(value);
            UpdateAnimation(); Invalidate();
        }
        /// <summary>
        /// The timer runs only while the control is visible and the phase is Starting, Waiting or
        /// Stopping; other phases paint a static picture.
        /// </summary>
        void UpdateAnimation() { animation.Enabled = Visible && (phase == ConnectionVisual.Starting || phase == ConnectionVisual.Waiting || phase == ConnectionVisual.Stopping); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateAnimation(); }
        /// <summary>
        /// Hidden, and any value not listed, gives "", which also clears AccessibleDescription.
        /// </summary>
        public static string Title(ConnectionVisual value) {
            switch (value) {
                case ConnectionVisual.Starting: return "ЗАПУСК ПОДКЛЮЧЕНИЯ";
                case ConnectionVisual.Waiting: return "ОЖИДАЕМ ОТВЕТ СЕРВЕРА";
                case ConnectionVisual.Connected: return "СЕРВЕР ОТВЕЧАЕТ";
                case ConnectionVisual.Stopping: return "ОТКЛЮЧАЕМ VPN";
                case ConnectionVisual.Unknown: return "ПРОВЕРЯЕМ СОСТОЯНИЕ";
                default: return "";
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.Clear(BackColor);
            if (phase == ConnectionVisual.Hidden) { return; }
            var active = phase == ConnectionVisual.Starting || phase == ConnectionVisual.Waiting || phase == ConnectionVisual.Stopping;
            var accent = Color.FromArgb(195, 59, 50);
            // In active phases the glyph's alpha pulses between 0.3 and 1.0, one cycle about every
            // 2.1 seconds (2π/3).
            float brightness = active ? 0.65F + 0.35F * (float)Math.Sin(frame * 3) : 1F;
            using (var attributes = new System.Drawing.Imaging.ImageAttributes()) {
                // Every pixel gets the RGB 195/255, 59/255, 50/255 from the last row, which is the
                // accent colour, while alpha is scaled by brightness, so only the glyph's shape
                // survives.
                var matrix = new System.Drawing.Imaging.ColorMatrix(new[] {
                    new[] { 0F, 0F, 0F, 0F, 0F },
                    new[] { 0F, 0F, 0F, 0F, 0F },
                    new[] { 0F, 0F, 0F, 0F, 0F },
                    new[] { 0F, 0F, 0F, brightness, 0F },
                    new[] { 0.7647059F, 0.23137255F, 0.19607843F, 0F, 1F } });
                attributes.SetColorMatrix(matrix);
                // Crops a 72×62 area at (12,16) of the source bitmap and scales it into 48×42 at
                // (14,20).
                g.DrawImage(glyph, new Rectangle(14, 20, 48, 42), 12, 16, 72, 62, GraphicsUnit.Pixel, attributes);
            }
            using (var bold = new Font("Segoe UI", 10.0F, FontStyle.Bold))
                TextRenderer.DrawText(g, Title(phase), bold, new Rectangle(78, 18, Math.Max(0, Width - 88), 24), ForeColor, TextFormatFlags.EndEllipsis);
            var text = phase == ConnectionVisual.Connected ? "Получен недавний ответ VPN-сервера" : phase == ConnectionVisual.Waiting ? "Туннель запущен. Ждём подтверждение связи." : phase == ConnectionVisual.Starting ? "Подготавливаем защищённый туннель…" : phase == ConnectionVisual.Stopping ? "Ждём подтверждение остановки." : "Подключение ещё не подтверждено.";
            // After 30 seconds of Starting plus Waiting, the status line suggests disconnecting
            // and retrying.
            if (phase == ConnectionVisual.Waiting && elapsed.Elapsed.TotalSeconds > 30) { text = "Сервер пока не ответил. Можно отключить VPN и повторить."; }
            using (var small = new Font("Segoe UI", 9.0F)) {
                TextRenderer.DrawText(g, text, small, new Rectangle(78, 47, Math.Max(0, Width - 88), 30), Color.FromArgb(190, 190, 190), TextFormatFlags.WordBreak);
                var detailsText = details ? "Ожидание: " + (int)elapsed.Elapsed.TotalSeconds + " сек. Процент готовности не определяется." : "Нажмите, чтобы показать подробности";
                TextRenderer.DrawText(g, detailsText, small, new Rectangle(14, 128, Math.Max(0, Width - 28), 20), Color.FromArgb(165, 165, 165), TextFormatFlags.EndEllipsis);
            }
            int bx = 14, by = 88, bw = Math.Max(1, Width - 28);
            using (var track = new SolidBrush(Color.FromArgb(62, 62, 62)))
                g.FillRectangle(track, bx, by, bw, 24);
            using (var brush = new SolidBrush(accent)) {
                if (active) {
                    // Five blocks, each step wide less a 3-pixel gap, sweep across in about 2.4
                    // seconds. E.g. bw=360 gives segment 120 and step 24; at current 0.5, start is
                    // 120, so the blocks cover 120 to 237, clipped to the track.
                    int segment = Math.Max(48, bw / 3), step = Math.Max(8, segment / 5);
                    float current = (frame * 0.42F) % 1F;
                    int start = (int)(current * (bw + segment)) - segment;
                    for (int i = 0; i < 5; i++) {
                        int a = Math.Max(0, start + i * step), b = Math.Min(bw, start + (i + 1) * step - 3);
                        if (b > a) { g.FillRectangle(brush, bx + a, by, b - a, 24); }
                    }
                } else if (phase == ConnectionVisual.Connected) { g.FillRectangle(brush, bx, by, bw, 24); }
            }
        }
        /// <summary>
        /// Stops the timer and fixes frame, so a still image of any moment can be painted.
        /// </summary>
        internal void PreviewFrame(ConnectionVisual value, float time) { SetPhase(value); animation.Stop(); frame = time; Invalidate(); }
        protected override void Dispose(bool disposing) { if (disposing) { animation.Dispose(); if (glyph != null) { glyph.Dispose(); glyph = null; } } base.Dispose(disposing); }
    }
}
