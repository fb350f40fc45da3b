/*
 * Installs a Revit add-in from a window with one button, extracting a zip beside the executable
 * into every Revit version folder under roaming AppData. A click disables the button, hides the
 * badge, starts the bar and runs Instalar on a worker thread. On success the bar finishes and the
 * badge appears; on any exception the bar shows failure and the button is enabled again. The bar
 * and the badge each own a 30 ms timer that advances their animation state and repaints. The bar's
 * fill only eases toward a target, so it does not track how far extraction has got.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PeldaRelInstalador
{
    internal static class Program
    {
        /// <summary>
        /// WinForms needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Blocks until the window closes.
            Application.Run(new Janela());
        }

        // Extrai o pacote, por cima do que houver, em cada pasta de versao do Revit em Addins.
        // Sem pacote ou sem pasta de versao, falha.
        internal static void Instalar(string pacote, string addins)
        {
            // Every immediate subfolder of Addins counts as a version folder. A missing Addins
            // folder gives an empty list, which fails below, but only after the package check.
            string[] versoes = Directory.Exists(addins) ? Directory.GetDirectories(addins) : new string[0];
            if (!File.Exists(pacote)) throw new FileNotFoundException("Pacote não encontrado", pacote);
            if (versoes.Length == 0) throw new DirectoryNotFoundException("Nenhuma versão do Revit em " + addins);
            // The whole archive is extracted once per version folder, so 3 folders and 5 entries
            // mean 15 extractions.
            using (ZipArchive zip = ZipFile.OpenRead(pacote))
                foreach (string versao in versoes)
                    foreach (ZipArchiveEntry item in zip.Entries)
                    {
                        // FullName keeps the entry's folders relative to the archive root, so the
                        // layout is kept under each version folder.
                        string destino = Path.Combine(versao, item.FullName);
                        // Subfolders must exist before ExtractToFile can write into them.
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        // Folder entries have an empty Name and only get their directory. The true
                        // argument overwrites existing files.
                        if (item.Name.Length > 0) item.ExtractToFile(destino, true);
                    }
        }
    }

    // A janela: o botao, a barra e o selo, escondido ate a instalacao dar certo.
    internal sealed class Janela : Form
    {
        private readonly Button instalar = new Button { Text = "Instalar", Bounds = new Rectangle(20, 20, 120, 34),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(250, 179, 39), ForeColor = Color.Black };
        private readonly BarraCurto barra = new BarraCurto { Bounds = new Rectangle(20, 70, 380, 40) };
        /// <summary>
        /// Stays hidden until an install succeeds.
        /// </summary>
        private readonly SeloInstalado selo = new SeloInstalado { Bounds = new Rectangle(20, 120, 240, 44), Visible = false };

        public Janela()
        {
            Text = "PeldaRel - Instalador";
            ClientSize = new Size(420, 180);
            BackColor = Color.FromArgb(12, 18, 22);
            ForeColor = Color.White;
            Controls.AddRange(new Control[] { instalar, barra, selo });
            // The handler is async, so code after the await resumes on the UI thread and can touch
            // the controls.
            instalar.Click += async (s, e) =>
            {
                // Stops a second install from overlapping this one. The button is enabled again
                // only on failure, so after success it stays disabled.
                instalar.Enabled = false;
                selo.Esconder();
                barra.Comecar();
                string pacote = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeldaRel.zip");
                string addins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                             "Autodesk", "Revit", "Addins");
                try
                {
                    // Task.Run keeps the UI thread free, so the bar timer keeps ticking.
                    // Exceptions from Instalar are rethrown at the await.
                    await Task.Run(() => Program.Instalar(pacote, addins));
                    barra.Concluir();
                    selo.Mostrar();
                }
                catch
                {
                    // Any exception lands here, including a missing package or no version folders.
                    barra.Falhar();
                    instalar.Enabled = true;
                }
            };
        }
    }

    // Uma faixa que cresce da esquerda pra direita, sempre terminando numa ponta
    // brilhante. 0 a 1.
    internal sealed class BarraCurto : Control
    {
        // estados
        private double mostrado;          // o que aparece, em 0-1
        /// <summary>
        /// Passo moves mostrado a fraction of the remaining gap toward this each tick.
        /// </summary>
        public double Alvo;               // pra onde vai
        private int estado;               // 0 vazio, 1 carregando, 2 cheio, 3 travou
        /// <summary>
        /// Fades by 0.05 per tick, so a full flash lasts 20 ticks, about 600 ms.
        /// </summary>
        private float clarao;             // explosao no fim, some
        /// <summary>
        /// -1 means no discharge; otherwise it is the position along the fill, from 0 to 1.
        /// </summary>
        private float descarga = -1f;      // descarga eletrica viajando pela barra
        private readonly List<Faisca> faiscas = new List<Faisca>();
        private readonly Random rnd = new Random();
        /// <summary>
        /// Each tick calls Passo. Passo stops the timer itself once everything has settled.
        /// </summary>
        private readonly Timer relogio = new Timer { Interval = 30 };

        public BarraCurto()
        {
            // Owner-drawn and double-buffered, so the 30 ms repaints don't flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = new Font("Segoe UI Semibold", 9.5f);
            relogio.Tick += (s, e) => Passo();
            Visible = false;
        }

        // Comeca vazia, depressa, e fica no que o instalador demorar.
        public void Comecar()
        {
            // At 8% of the gap per tick, the bar shows 4% only after about 25 ticks:
            // 0.04·(1−0.92^25) ≈ 0.035, which rounds to 4.
            Alvo = 0.04;          // um gole inicial, pra nao ficar vazio
            mostrado = 0.0;
            estado = 1;
            clarao = 0f;
            // Clears sparks left from an earlier run. descarga is not reset here.
            faiscas.Clear();
            Visible = true;
            relogio.Start();
        }

        // O instalador terminou - anda rapido ate 100% e estoura.
        public void Concluir()
        {
            // Done state eases at 25% per tick. From 0.04, the gap of 0.96 falls below 0.001 after
            // about 24 ticks, roughly 0.7 s.
            Alvo = 1.0;
            estado = 2;
            clarao = 1f;
            // Bursts 40 sparks at the current fill tip, before the fill reaches 100%.
            Estouro(40);
            relogio.Start();
        }

        public void Falhar()
        {
            // Alvo is left as it is, so the fill keeps easing toward it in the alert colors.
            estado = 3;
            clarao = 0.6f;
            relogio.Start();
        }

        private void Estouro(int n)
        {
            // Maps 0–1 to pixels inside a 2 px inset. With Width 380, mostrado 0.5 gives x = 190.
            float x = (float)(mostrado * (Width - 4)) + 2f, y = Height / 2f;
            for (int i = 0; i < n; i++) Nova(x, y, 1.6f);
        }

        private void Nova(float x, float y, float forca)
        {
            double a = rnd.NextDouble() * Math.PI * 2;
            // Speed is 1 to 4.5 times the force.
            float v = (float)(1 + rnd.NextDouble() * 3.5) * forca;
            // The constant offsets push sparks back and upward before gravity pulls them down.
            faiscas.Add(new Faisca { X = x, Y = y, Vx = (float)(Math.Cos(a) * v) - 0.6f,
                                     Vy = (float)(Math.Sin(a) * v) - 1.2f, Vida = 1f });
        }

        private void Passo()
        {
            // Exponential easing: 8% of the gap per tick while loading or failed, 25% when done.
            mostrado += (Alvo - mostrado) * (estado == 2 ? 0.25 : 0.08);
            float x = (float)(mostrado * (Width - 4)) + 2f;

            if (estado == 1)
            {
                // enquanto espera, soltam faiscas na ponta e de vez em quando comeca uma descarga
                for (int i = 0; i < 3; i++) Nova(x, Height / 2f + (float)(rnd.NextDouble() * 10 - 5), 1f);
                // A 4% chance per tick starts a discharge, about once every 25 ticks on average.
                if (descarga < 0 && rnd.NextDouble() < 0.04) descarga = 0f;
            }
            // descarga eletrica correndo pela barra
            if (descarga >= 0f)
            {
                // At 0.09 per tick a discharge crosses the fill in about 12 ticks.
                descarga += 0.09f;
                if (descarga > 1f) descarga = -1f;
            }
            // Walks backwards so RemoveAt does not skip the next spark.
            for (int i = faiscas.Count - 1; i >= 0; i--)
            {
                Faisca f = faiscas[i];
                // Adds 0.25 of gravity per tick. Life drops by 0.045, so a spark lasts about 23
                // ticks.
                f.X += f.Vx; f.Y += f.Vy; f.Vy += 0.25f; f.Vida -= 0.045f;
                if (f.Vida <= 0) faiscas.RemoveAt(i);
            }
            if (clarao > 0) clarao = Math.Max(0f, clarao - 0.05f);
            // Loading never stops the timer. Done and failed stop it only when sparks are gone,
            // the flash has faded and the fill is within 0.001 of Alvo.
            if (estado >= 2 && faiscas.Count == 0 && clarao <= 0 && Math.Abs(Alvo - mostrado) < 0.001)
                relogio.Stop();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Painting the parent's color lets the control blend into the window.
            g.Clear(Parent != null ? Parent.BackColor : Color.Black);

            // The track is inset 8 px at the top and 9 px at the bottom, so a 40 px height gives a
            // 23 px track.
            var area = new Rectangle(0, 8, Width - 1, Height - 17);
            using (var trilho = new SolidBrush(Trilho)) g.FillRectangle(trilho, area);
            // Faint diagonal hatch lines, one every 14 px across the track.
            using (var baliza = new Pen(Color.FromArgb(40, 255, 255, 255)))
                for (int x = 6; x < Width; x += 14) g.DrawLine(baliza, x, area.Top + 3, x - 5, area.Bottom - 3);

            // Same pixel mapping as Passo, so sparks leave from the fill's edge.
            int w = (int)(mostrado * (Width - 4));
            if (w > 1)
            {
                var preench = new Rectangle(2, area.Top + 2, w, area.Height - 4);
                // Teal when done, red when failed, amber while loading. The second color is the
                // darker end of the vertical gradient.
                Color c1 = estado == 2 ? Teal : estado == 3 ? Alerta : Ambar;
                Color c2 = estado == 2 ? Color.FromArgb(31, 122, 126) : estado == 3 ? Color.FromArgb(138, 48, 37) : AmbarEsc;
                using (var gr = new LinearGradientBrush(new Rectangle(preench.X, preench.Y - 1, preench.Width,
                                                                      preench.Height + 2), c1, c2, 90f))
                    g.FillRectangle(gr, preench);
                // brilho da descarga passando
                if (descarga >= 0f && estado == 1)
                {
                    // The glow moves along the fill's current width, not the whole track.
                    float bx = 2f + descarga * w;
                    using (var br = new SolidBrush(Color.FromArgb(150, 255, 255, 230)))
                        g.FillRectangle(br, bx - 10, preench.Top, 20, preench.Height);
                }
            }
            using (var borda = new Pen(Borda)) g.DrawRectangle(borda, area);

            // arco voltaico na ponta do preenchimento (corpo
            // grosso/fraco + nucleo fino/brilhante, e um flash no terminal)
            if (estado == 1 && w > 1)
            {
                // The arc starts at the right end of the fill.
                float px = w + 2, py = Height / 2f;
                var arco = new List<PointF>();
                arco.Add(new PointF(px - 4, py));
                float ax = px - 4f;
                // Six forward steps of 3–7 px with ±11 px vertical jitter. These are re-randomized
                // on every paint, so the arc flickers.
                for (int i = 0; i < 6; i++) { ax += 3 + (float)(rnd.NextDouble() * 4); arco.Add(new PointF(ax, py + (float)(rnd.NextDouble() * 22 - 11))); }
                using (var corpo = new Pen(Color.FromArgb(90, 120, 200, 255), 7f))
                    g.DrawLines(corpo, arco.ToArray());
                using (var nucleo = new Pen(Color.FromArgb(235, 235, 245, 255), 2f))
                    g.DrawLines(nucleo, arco.ToArray());
                using (var flash = new SolidBrush(Color.FromArgb(120, 255, 240, 180)))
                    g.FillEllipse(flash, px - 9, py - 9, 18, 18);
            }

            foreach (Faisca f in faiscas)
            {
                // Opacity follows remaining life, clamped to 0–1.
                int a = (int)(255 * Math.Max(0f, Math.Min(1f, f.Vida)));
                // Green falls from 220 to 130 as life runs out, shifting sparks from yellow toward
                // orange. Each spark is drawn as a streak 1.8 velocity steps long.
                using (var pen = new Pen(Color.FromArgb(a, 255, 220 - (int)(90 * (1 - f.Vida)), 90), 1.6f))
                    g.DrawLine(pen, f.X, f.Y, f.X - f.Vx * 1.8f, f.Y - f.Vy * 1.8f);
            }

            // The percentage shows the eased display value, not real extraction progress.
            string txt = estado == 2 ? "Concluído  ✓" : estado == 3 ? "Não concluído" : (int)Math.Round(mostrado * 100) + "%";
            TextRenderer.DrawText(g, txt, Font, area, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // Drawn last, so the flash washes over the fill and the text.
            if (clarao > 0)
                using (var fl = new SolidBrush(Color.FromArgb((int)(170 * clarao), 255, 255, 255)))
                    g.FillRectangle(fl, area);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is a component and is not in Controls, so it is disposed here.
            if (disposing) relogio.Dispose();
            base.Dispose(disposing);
        }

        private sealed class Faisca { public float X, Y, Vx, Vy, Vida; }
        private static readonly Color Trilho = Color.FromArgb(22, 28, 32), Borda = Color.FromArgb(42, 51, 57);
        private static readonly Color Ambar = Color.FromArgb(250, 179, 39), AmbarEsc = Color.FromArgb(194, 125, 10),
                                      Teal = Color.FromArgb(63, 191, 162), Alerta = Color.FromArgb(224, 106, 90);
    }

    // O selo de pronto: o arco fecha sozinho num circulo completo, o check
    // se desenha por dentro e uma faisca corre pelo anel.
    internal sealed class SeloInstalado : Control
    {
        /// <summary>
        /// Grows by 0.03 per 30 ms tick, about 1 per second, and keeps growing until Esconder.
        /// </summary>
        private float t;
        private readonly Timer relogio = new Timer { Interval = 30 };
        public SeloInstalado()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = new Font("Segoe UI Semibold", 11f);
            relogio.Tick += (s, e) => { t += 0.030f; Invalidate(); };
        }
        /// <summary>
        /// Restarts the animation from its first frame on every show.
        /// </summary>
        public void Mostrar() { t = 0f; Visible = true; relogio.Start(); }
        public void Esconder() { relogio.Stop(); Visible = false; }

        private static readonly Color Fundo = Color.FromArgb(12, 18, 22);
        private static readonly Color Teal = Color.FromArgb(63, 191, 162);
        private static readonly Color Ambar = Color.FromArgb(250, 179, 39);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Fundo);

            // The ring is centred 24 px from the left with a 15 px radius, leaving room for the
            // text from x = 46.
            float cx = 24, cy = Height / 2f, r = 15f;
            // circulo se fechando ate t = 0.5
            float fechar = Math.Min(1f, t / 0.5f);
            // fechar reaches 1 at t = 0.5, about 17 ticks. The arc is amber while closing and teal
            // once full.
            using (var fundo = new Pen(Color.FromArgb(70, Teal), 2f))
                g.DrawEllipse(fundo, cx - r, cy - r, r * 2, r * 2);
            using (var arco = new Pen(fechar < 1f ? Ambar : Teal, 3f))
                g.DrawArc(arco, cx - r, cy - r, r * 2, r * 2, -90, 360 * fechar);
            // pulso
            if (t > 0.5f)
            {
                // Phase repeats every 1.6 units of t. The pulse grows from r+3 to r+13 while its
                // opacity falls from 160 to 0.
                float ph = ((t - 0.5f) % 1.6f) / 1.6f;
                int a = (int)(160 * (1f - ph));
                float rr = r + 3 + ph * 10;
                using (var pen = new Pen(Color.FromArgb(a, Teal), 2f))
                    g.DrawEllipse(pen, cx - rr, cy - rr, rr * 2, rr * 2);
                // faisca correndo no anel
                double ang = (t * 4.2) % (Math.PI * 2);
                // The spark circles the ring at 4.2 radians per unit of t, a little under one lap
                // per 1.5 units.
                float fx = cx + (float)(Math.Cos(ang) * r), fy = cy + (float)(Math.Sin(ang) * r);
                using (var pt = new SolidBrush(Color.FromArgb(200, 255, 240, 170)))
                    g.FillEllipse(pt, fx - 3, fy - 3, 6, 6);
            }
            // o check, desenhando a partir de 0.45
            if (t < 0.45f)
            {
                // raio enquanto nao fecha
                using (var pen = new Pen(Ambar, 2.4f))
                    g.DrawLines(pen, new[] { new PointF(cx + 2, cy - 9), new PointF(cx - 4, cy + 1),
                                             new PointF(cx + 1, cy + 1), new PointF(cx - 2, cy + 9) });
            }
            else
            {
                // k runs from 0 to 1 between t = 0.45 and t = 0.8.
                float k = Math.Min(1f, (t - 0.45f) / 0.35f);              // ate 0.8
                var um = new PointF(cx - 7, cy + 1); var dois = new PointF(cx - 2, cy + 6);
                var tres = new PointF(cx + 8, cy - 6);
                using (var pen = new Pen(Teal, 3.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    // 1a pernada na primeira metade, 2a pernada na segunda
                    float p1 = Math.Min(1f, k * 2f), p2 = Math.Max(0f, k * 2f - 1f);
                    // The first stroke is complete at k = 0.5, which is t = 0.625. The second
                    // stroke then grows from the corner point.
                    g.DrawLine(pen, um, new PointF(um.X + (dois.X - um.X) * p1, um.Y + (dois.Y - um.Y) * p1));
                    if (p2 > 0) g.DrawLine(pen, dois, new PointF(dois.X + (tres.X - dois.X) * p2, dois.Y + (tres.Y - dois.Y) * p2));
                }
            }
            // "instalado!" entra 0.3-0.7
            float d = Math.Min(1f, Math.Max(0f, (t - 0.3f) / 0.4f));
            // d is 0 before t = 0.3 and 1 after t = 0.7. At t = 0.5, alpha is 127 and the text
            // starts 6 px right of 46.
            int alpha = (int)(255 * d);
            // Only X is read, so the text slides 12 px left as it fades in.
            var tr = new Rectangle(46 + (int)((1f - d) * 12f), 0, Width - 46, Height);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var corPri = new SolidBrush(Color.FromArgb(alpha, Color.White)))
                g.DrawString("Instalado!", Font, corPri, tr.X, 3);
            // Created on each paint and disposed right after.
            using (var fonte2 = new Font("Segoe UI", 8.5f))
            using (var corSec = new SolidBrush(Color.FromArgb(alpha, Teal)))
                g.DrawString("abra o Revit", fonte2, corSec, tr.X + 1, Height / 2f + 1);
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the animation timer along with the control.
            if (disposing) relogio.Dispose();
            base.Dispose(disposing);
        }
    }
}
