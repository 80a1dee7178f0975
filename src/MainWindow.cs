/*
 * Main window of a tool that splits one scanned PDF into several named PDFs. The window has three
 * panels (home, review, result), and ShowView swaps them inside a shared content area. A dropped
 * or chosen file goes to OpenPdf, which scans it on a background task with Dossier.Scan and binds
 * its pages to the review list. There the user gives each page a document type, excludes it or
 * rotates it. Generate writes the output PDFs into a per-session temp folder, which the result
 * panel lets the user drag out or copy to a folder. The busy flag blocks overlapping operations,
 * and the binding flag mutes change handlers while controls are being refilled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TriPDF {
internal sealed class MainWindow : Form {
    readonly Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper };
    readonly Label summary = Theme.Label("");
    readonly Button open = Theme.Button("Ouvrir un PDF…", false);
    readonly Button settings = Theme.Button("Réglages", false);
    readonly Button action = Theme.Button("Créer les PDF", true);
    readonly Button back = Theme.Button("Revoir les pages", false);
    /// <summary>
    /// The three views share the content panel; exactly one of them is visible at a time, as set by
    /// ShowView.
    /// </summary>
    readonly Panel home = new Panel { Dock = DockStyle.Fill }, review = new Panel { Dock = DockStyle.Fill }, result = new Panel { Dock = DockStyle.Fill };
    readonly Label homeTitle = Theme.Label("Déposez un dossier PDF", Theme.Heading), homeText = Theme.Label("Glissez le scan du véhicule dans cette fenêtre.");
    readonly Button choose = Theme.Button("Choisir un PDF…", true);
    readonly ProgressBar progress = new ProgressBar { Width = 260, Height = 6, Anchor = AnchorStyles.None, Visible = false };
    /// <summary>
    /// PDFs produced by the last Generate. They live under the session folder and are the source
    /// for dragging and for SaveAll; OpenPdf clears the list when a new scan is loaded.
    /// </summary>
    List<OutputPdf> outputs = new List<OutputPdf>();
    Dossier dossier;
    /// <summary>
    /// True while a scan, a generation or a title re-read runs. It blocks new files, drops,
    /// closing, zoom and rotation, and RefreshReview keeps the create button disabled while it is
    /// set.
    /// </summary>
    bool busy;
    string sourcePath;
    /// <summary>
    /// Per-run temp folder named with a fresh GUID, so parallel instances never share output files;
    /// it is deleted recursively when the form closes.
    /// </summary>
    readonly string session = Path.Combine(Path.GetTempPath(), "TriCamion", Guid.NewGuid().ToString("N"));
    readonly ListBox files = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, SelectionMode = SelectionMode.One, AccessibleName = "Fichiers PDF à glisser" };
    readonly Button dragAll = Theme.Button("Glisser tous les PDF", true);
    /// <summary>
    /// Press point and list index of a possible drag from the files list; dragIndex is -1 when no
    /// drag can start.
    /// </summary>
    Point dragStart;
    int dragIndex = -1;
    readonly TextBox vehicle = new TextBox { Dock = DockStyle.Fill, Font = Theme.Strong, MaxLength = 140, Margin = new Padding(0, 5, 0, 0) };
    readonly Label sourceName = Theme.Label("", Theme.Small);
    readonly ListBox pages = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, BorderStyle = BorderStyle.None, Margin = Padding.Empty, AccessibleName = "Pages du scan" };
    readonly PictureBox preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(224, 230, 227), Cursor = Cursors.Hand, Margin = Padding.Empty, AccessibleName = "Aperçu de la page" };
    readonly Label selectedPage = Theme.Label("", Theme.Strong), destination = Theme.Label("", Theme.Small);
    readonly ComboBox type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 8, 0), AccessibleName = "Document de destination" };
    readonly Button toggle = Theme.Button("Écarter la page", false), rotateLeft = Theme.Button("↺ Gauche", false), rotateRight = Theme.Button("↻ Droite", false);
    readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// Set while code fills the page list, vehicle box or type combo, so their change events do not
    /// re-enter SelectPage or RefreshReview, or overwrite a page's type.
    /// </summary>
    bool binding;

    /// <summary>
    /// Null when no page is selected; every handler that uses it checks for null first.
    /// </summary>
    PageItem current { get { return pages.SelectedItem as PageItem; } }
    // Mono's Control has no DeviceDpi, so the window's DPI is read from its Graphics.
    new int DeviceDpi { get { using (var graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); } }

    /// <summary>
    /// Opens a modal dialog that renames the selected page's document type, optionally for every
    /// page sharing that type (compared case-insensitively). When the selected page has no type,
    /// the group is empty, so the checkbox is hidden and only that page is renamed.
    /// </summary>
    void EditDocumentName() {
        var selected = current;
        var group = dossier.Pages.Where(p => selected.Type.Length > 0 && String.Equals(p.Type, selected.Type, StringComparison.OrdinalIgnoreCase)).ToList();
        using (var dialog = new Form { Text = "Nom du document", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Theme.Normal, ClientSize = new Size(480, 226) }) {
            var body = Theme.Stack(32, 34, 36, 36, 0);
            body.Padding = new Padding(12);
            var input = new TextBox { Text = selected.Type, Dock = DockStyle.Fill, MaxLength = 90 };
            var sample = Theme.Label("", Theme.Small);
            // The checkbox appears and starts checked only when at least two pages share the type;
            // otherwise targets fall back to the selected page alone.
            var all = new CheckBox { Text = "Renommer les " + group.Count + " pages de ce document", Visible = group.Count > 1, Checked = group.Count > 1, Dock = DockStyle.Fill };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var ok = Theme.Button("Valider", true);
            var cancel = Theme.Button("Annuler", false);
            cancel.DialogResult = DialogResult.Cancel;
            // Enables OK only for a name Naming.Valid accepts, and previews the resulting file
            // name built with the current vehicle name.
            Action update = delegate {
                string value = input.Text.Trim();
                ok.Enabled = Naming.Valid(value);
                sample.Text = ok.Enabled ? Naming.FileName(vehicle.Text, value) : "Saisissez un nom de document valide.";
            };
            input.TextChanged += delegate { update(); };
            // OK has no DialogResult of its own, so the dialog stays open until the rename
            // succeeds and sets DialogResult below.
            ok.Click += delegate {
                var name = input.Text.Trim();
                var targets = all.Checked ? group : new List<PageItem> { selected };
                // When another kept page outside the targets already uses the new name, the pages
                // would merge into one PDF, so the user must confirm. Answering no returns and
                // leaves the dialog open for another name.
                if (dossier.Pages.Except(targets).Any(p => !p.Excluded && String.Equals(p.Type, name, StringComparison.OrdinalIgnoreCase)) && MessageBox.Show(dialog, "Un PDF porte déjà ce nom. Regrouper ces pages dans ce PDF ?", "Même destination", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                foreach (var page in targets) page.Type = name;
                dialog.DialogResult = DialogResult.OK;
            };
            actions.Controls.Add(ok); actions.Controls.Add(cancel);
            body.Controls.Add(Theme.Label("Nom après le numéro, la marque et l’immatriculation"), 0, 0);
            body.Controls.Add(input, 0, 1); body.Controls.Add(sample, 0, 2); body.Controls.Add(all, 0, 3); body.Controls.Add(actions, 0, 4);
            dialog.Controls.Add(body); dialog.AcceptButton = ok; dialog.CancelButton = cancel; dialog.Shown += delegate { input.Focus(); input.SelectAll(); };
            // Run once before showing so the OK state and the sample match the initial text.
            update();
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Builds the shell: a dark top bar, the content area, and a footer holding the summary text,
    /// the back button and the main action button. The three views are then built and the home view
    /// shown.
    /// </summary>
    public MainWindow(string initial) {
        Text = "TriPDF"; Font = Theme.Normal; BackColor = Color.White; ForeColor = Theme.Ink;
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1080, 700); MinimumSize = new Size(780, 565);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); AllowDrop = true;
        var body = Theme.Stack(70, 0, 64);
        var bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(20, 6, 20, 6), BackColor = Theme.Ink };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 55));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var icon = new PictureBox { Size = new Size(40, 40), Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Anchor = AnchorStyles.Left };
        var title = Theme.Label("TriPDF", Theme.Heading);
        title.ForeColor = Color.White;
        // The bar was declared with three columns; it is widened to four, with an extra auto-size
        // column, so that settings and open each get their own cell.
        bar.ColumnCount = 4; bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        settings.Margin = new Padding(0, 3, 10, 3);
        bar.Controls.Add(icon, 0, 0); bar.Controls.Add(title, 1, 0); bar.Controls.Add(settings, 2, 0); bar.Controls.Add(open, 3, 0);
        body.Controls.Add(bar, 0, 0);
        body.Controls.Add(content, 0, 1);
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(20, 3, 16, 3) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(summary, 0, 0); footer.Controls.Add(back, 1, 0); footer.Controls.Add(action, 2, 0);
        body.Controls.Add(footer, 0, 2);
        Controls.Add(body);
        BuildHome(); BuildReview(); BuildResult();
        content.Controls.Add(home); content.Controls.Add(review); content.Controls.Add(result);
        ShowView(home);

        open.Click += delegate { ChooseFile(); }; choose.Click += delegate { ChooseFile(); };
        settings.Click += delegate { ShowSettings(); };
        back.Click += delegate { ShowView(review); RefreshReview(); };
        // One button with two roles: on the result view it saves the PDFs to a folder, otherwise
        // it starts generation.
        action.Click += async delegate { if (result.Visible) SaveAll(); else await Generate(); };
        // The drop cursor is offered only when idle and the drop holds exactly one PDF, the same
        // test DragDrop applies.
        DragEnter += delegate(object s, DragEventArgs e) { e.Effect = !busy && Dropped(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None; };
        DragDrop += async delegate(object s, DragEventArgs e) { var file = Dropped(e.Data); if (!busy && file != null) await OpenPdf(file); };
        // Only a user-initiated close is refused during work; other close reasons still go
        // through.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; summary.Text = "Traitement en cours. Vous pourrez fermer la fenêtre à la fin."; }
        };
        // Releases the dossier and the preview image, then removes the session folder. Delete
        // failures from locked or protected files are ignored so closing never fails.
        FormClosed += delegate { if (dossier != null) dossier.Dispose(); if (preview.Image != null) preview.Image.Dispose(); try { if (Directory.Exists(session)) Directory.Delete(session, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
        // A path given at start-up is opened after the window is shown, so the progress view is
        // visible during the scan.
        if (!String.IsNullOrEmpty(initial)) Shown += async delegate { await OpenPdf(initial); };
    }
    /// <summary>
    /// Returns the path only when exactly one file with a .pdf extension (any case) was dropped.
    /// Two PDFs, or one non-PDF file, give null and the drop is refused.
    /// </summary>
    string Dropped(IDataObject data) {
        var files = data.GetData(DataFormats.FileDrop) as string[];
        return files != null && files.Length == 1 && String.Equals(Path.GetExtension(files[0]), ".pdf", StringComparison.OrdinalIgnoreCase) ? files[0] : null;
    }

    void BuildHome() {
        var layout = Theme.Stack(0, 52, 36, 68, 18, 0);
        homeTitle.TextAlign = homeText.TextAlign = ContentAlignment.MiddleCenter;
        choose.Anchor = AnchorStyles.None;
        layout.Controls.Add(homeTitle, 0, 1); layout.Controls.Add(homeText, 0, 2); layout.Controls.Add(choose, 0, 3); layout.Controls.Add(progress, 0, 4);
        home.Controls.Add(layout);
    }

    /// <summary>
    /// Also sets the footer to match the view: back only on the result view, and action and open
    /// hidden on the home view. For example, with one output the summary reads "1 PDF prêt".
    /// </summary>
    void ShowView(Panel view) {
        home.Visible = view == home; review.Visible = view == review; result.Visible = view == result; view.BringToFront();
        back.Visible = view == result; action.Visible = view != home; open.Visible = view != home;
        // Busy is checked so the home view reads as "reading" during a scan and as the idle prompt
        // otherwise.
        if (view == home) summary.Text = busy ? "Lecture du dossier en cours…" : "PDF du véhicule";
        if (view == result) { action.Text = "Enregistrer dans un dossier…"; action.Enabled = true; summary.Text = outputs.Count + (outputs.Count > 1 ? " PDF prêts" : " PDF prêt"); }
    }
    void ChooseFile() {
        if (busy) return;
        using (var chooser = new OpenFileDialog { Filter = "Documents PDF (*.pdf)|*.pdf", RestoreDirectory = true })
            if (chooser.ShowDialog(this) == DialogResult.OK) OpenPdf(chooser.FileName);
    }
    /// <summary>
    /// Loads a PDF into the review view and shows progress on the home view meanwhile. On failure
    /// the earlier view comes back with its state unchanged.
    /// </summary>
    async Task OpenPdf(string path) {
        if (busy) return;
        // Chosen before switching to home: result if it is showing, review if a dossier is already
        // loaded, otherwise home.
        var restore = result.Visible ? result : dossier != null ? review : home;
        busy = true; ShowView(home); choose.Visible = false; progress.Visible = true; progress.Value = 0;
        homeTitle.Text = "Lecture du dossier"; homeText.Text = Path.GetFileName(path);
        try {
            // Progress is created on the UI thread, so reports from the scan run there. Value is
            // (i−1)·100/n; page 3 of 10 gives 20%. Late reports after the scan ends are ignored
            // through the busy and IsDisposed checks.
            var report = new Progress<Tuple<int, int>>(p => { if (busy && !IsDisposed) { progress.Value = (p.Item1 - 1) * 100 / p.Item2; homeText.Text = "Analyse de la page " + p.Item1 + " sur " + p.Item2; } });
            var opened = await Task.Run(() => Dossier.Scan(path, Program.DataFolder, (i, n) => ((IProgress<Tuple<int, int>>)report).Report(Tuple.Create(i, n))));
            // The new dossier replaces the old one before the old is disposed, and busy is cleared
            // before BindReview. RefreshReview enables the action button only when not busy, so
            // the order matters.
            var old = dossier; dossier = opened; outputs.Clear(); sourcePath = path; busy = false; BindReview(); if (old != null) old.Dispose(); ShowView(review); RefreshReview();
        } catch (Exception ex) { busy = false; ShowView(restore); if (restore == review) RefreshReview(); Error(ex); }
        finally { busy = false; choose.Visible = true; progress.Visible = false; homeTitle.Text = "Déposez un dossier PDF"; homeText.Text = "Glissez le scan du véhicule dans cette fenêtre."; }
    }
    /// <summary>
    /// Creates the output PDFs on a background task, then switches to the result view. Every run
    /// writes to its own subfolder of the session folder, so outputs of an earlier run are never
    /// overwritten.
    /// </summary>
    async Task Generate() {
        if (busy || dossier == null || !action.Enabled) return;
        // The vehicle text is read here on the UI thread, along with the source name and version
        // below, so the background task never touches controls.
        string folder = Path.Combine(session, Guid.NewGuid().ToString("N")), source, version, name = vehicle.Text.Trim();
        busy = true; review.Enabled = action.Enabled = open.Enabled = false; summary.Text = "Création des PDF…";
        try {
            Directory.CreateDirectory(folder);
            source = Path.GetFileName(sourcePath); version = Application.ProductVersion;
            outputs = await Task.Run(() => {
                var created = dossier.Generate(name, folder);
                // Logging corrections is best effort: any failure there is swallowed so it cannot
                // hide PDFs that were already created.
                try { Corrections.Append(dossier.NewCorrections(source, version)); } catch (Exception) { }
                return created;
            });
            BindResult(); ShowView(result);
        } catch (Exception ex) { Error(ex); }
        finally { busy = false; open.Enabled = true; review.Enabled = true; if (review.Visible) RefreshReview(); }
    }
    /// <summary>
    /// Modal dialog that shows how many corrections Corrections holds and lets the user export or
    /// clear them. The counter and the button states are recomputed after each change.
    /// </summary>
    void ShowSettings() {
        using (var dialog = new Form { Text = "Réglages de TriPDF", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Theme.Normal, ClientSize = new Size(540, 250) }) {
            var body = Theme.Stack(34, 0, 30, 46); body.Padding = new Padding(16);
            var count = Theme.Label("", Theme.Strong);
            var help = Theme.Label("Quand vous corrigez une page à la main (document, rotation, page écartée ou rétablie), TriPDF la note à la création des PDF. Exportez ce journal et envoyez le fichier pour améliorer la reconnaissance. Il contient le nom du scan, le numéro de page, ce qui avait été détecté, votre correction et le titre lu sur la page.");
            help.ForeColor = Theme.Muted; help.TextAlign = ContentAlignment.TopLeft; help.AutoEllipsis = false;
            var version = Theme.Label("TriPDF " + Application.ProductVersion, Theme.Small);
            version.ForeColor = Theme.Muted;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var export = Theme.Button("Exporter mes corrections…", true);
            var clear = Theme.Button("Effacer", false);
            var close = Theme.Button("Fermer", false);
            close.DialogResult = DialogResult.Cancel;
            // Export and clear are enabled only when at least one correction exists.
            Action refresh = delegate {
                int total = Corrections.Count();
                count.Text = total == 0 ? "Aucune correction enregistrée" : total + (total == 1 ? " correction enregistrée" : " corrections enregistrées");
                export.Enabled = clear.Enabled = total > 0;
            };
            export.Click += delegate {
                // The suggested file name carries today's date in year-month-day form.
                using (var chooser = new SaveFileDialog { Filter = "Fichier JSON (*.json)|*.json", FileName = "TriPDF-corrections-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json", OverwritePrompt = true }) {
                if (chooser.ShowDialog(dialog) != DialogResult.OK) return;
                try { Corrections.Export(chooser.FileName); MessageBox.Show(dialog, "Corrections exportées dans " + chooser.FileName + ". Envoyez ce fichier pour améliorer la reconnaissance.", "TriPDF", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (Exception ex) { Error(ex); }
                }
            };
            clear.Click += delegate {
                if (MessageBox.Show(dialog, "Effacer toutes les corrections enregistrées sur ce poste ?", "TriPDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Refresh runs even if clearing failed, so the count shows what Corrections still
                // holds.
                try { Corrections.Clear(); } catch (Exception ex) { Error(ex); }
                refresh();
            };
            actions.Controls.Add(export); actions.Controls.Add(clear); actions.Controls.Add(close);
            body.Controls.Add(count, 0, 0); body.Controls.Add(help, 0, 1); body.Controls.Add(version, 0, 2); body.Controls.Add(actions, 0, 3);
            dialog.Controls.Add(body); dialog.CancelButton = close;
            refresh(); dialog.ShowDialog(this);
        }
    }
    void Error(Exception ex) { MessageBox.Show(this, ex.Message, "TriPDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    /// <summary>
    /// Builds the result view. Output files can be dragged one at a time from the list, or all at
    /// once from the button.
    /// </summary>
    void BuildResult() {
        var layout = Theme.Stack(60, 42, 0, 58);
        layout.Padding = new Padding(28, 12, 28, 10);
        layout.Controls.Add(Theme.Label("PDF prêts à exporter", Theme.Heading), 0, 0);
        layout.Controls.Add(Theme.Label("Glissez un fichier ou le lot complet vers un dossier Windows."), 0, 1);
        layout.Controls.Add(files, 0, 2); layout.Controls.Add(dragAll, 0, 3); result.Controls.Add(layout);
        files.DrawItem += delegate(object s, DrawItemEventArgs e) {
            if (e.Index >= 0 && e.Index < files.Items.Count) { var f = (OutputPdf)files.Items[e.Index]; Theme.DrawRow(e, null, f.ToString(), f.Pages + " du scan", (e.State & DrawItemState.Selected) != 0 ? Theme.Pale : Color.White, Theme.Green); }
        };
        // Only a left press arms a drag; IndexFromPoint gives -1 outside any item, which also
        // disarms it.
        files.MouseDown += delegate(object s, MouseEventArgs e) { dragStart = e.Location; dragIndex = e.Button == MouseButtons.Left ? files.IndexFromPoint(e.Location) : -1; };
        files.MouseUp += delegate { dragIndex = -1; };
        files.MouseMove += delegate(object s, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left || dragIndex < 0) return; var h = SystemInformation.DragSize;
            // A drag starts once the pointer leaves the system drag rectangle centered on the
            // press point. dragIndex is reset first, so one press starts at most one drag.
            if (!new Rectangle(dragStart.X - h.Width / 2, dragStart.Y - h.Height / 2, h.Width, h.Height).Contains(e.Location)) { var chosen = (OutputPdf)files.Items[dragIndex]; dragIndex = -1; DragFiles(new[] { chosen.Path }); }
        };
        // Starts on MouseDown instead of Click, so pressing the button and moving away drags every
        // output file.
        dragAll.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) DragFiles(outputs.Select(f => f.Path).ToArray()); };
    }
    /// <summary>
    /// AllowDrop is off during the drag so the window does not accept its own files dropped back on
    /// it; finally restores it even when the drag throws.
    /// </summary>
    void DragFiles(string[] paths) {
        try { var data = new DataObject(DataFormats.FileDrop, paths); AllowDrop = false; DoDragDrop(data, DragDropEffects.Copy); }
        catch (Exception ex) { Error(ex); }
        finally { AllowDrop = true; }
    }
    void BindResult() {
        files.Items.Clear(); files.Items.AddRange(outputs.ToArray());
        // Row height is 73 at 96 DPI and scales with the screen DPI; at 144 DPI, 109.5 rounds to
        // 110.
        files.ItemHeight = (int)Math.Round(73D * DeviceDpi / 96D);
        if (files.Items.Count > 0) files.SelectedIndex = 0;
    }
    /// <summary>
    /// Copies every output into a folder the user picks, never overwriting existing files. A count
    /// of saved files is kept so a partial failure can say how many were written.
    /// </summary>
    void SaveAll() {
        using (var chooser = new FolderBrowserDialog { Description = "Choisissez le dossier pour vos PDF.", ShowNewFolderButton = true }) {
            if (chooser.ShowDialog(this) != DialogResult.OK) return;
            int saved = 0;
            try {
                foreach (var pdf in outputs) {
                    // Each PDF is first copied under a unique temp name in the target folder, then
                    // moved to its final name, so a half-copied file never carries the final name.
                    string basename = Path.GetFileNameWithoutExtension(pdf.Path), temp = Path.Combine(chooser.SelectedPath, ".tricamion-" + Guid.NewGuid().ToString("N") + ".tmp");
                    try {
                        File.Copy(pdf.Path, temp);
                        // Tries "X.pdf", then "X (2).pdf", "X (3).pdf" and so on. A failed move is
                        // retried only when the target already exists; any other IO error ends the
                        // whole save.
                        for (int i = 1; ; i++) {
                            string file = basename + (i == 1 ? "" : " (" + i + ")") + ".pdf";
                            var output = Path.Combine(chooser.SelectedPath, file);
                            try { File.Move(temp, output); break; }
                            catch (IOException) when (File.Exists(output)) { }
                        }
                        saved++;
                    } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                summary.Text = saved + (saved == 1 ? " PDF enregistré dans " : " PDF enregistrés dans ") + chooser.SelectedPath;
            } catch (Exception ex) { Error(new IOException(saved + " PDF enregistré(s) avant l’interruption. " + ex.Message)); }
        }
    }

    /// <summary>
    /// Builds the review view: the common vehicle name at the top, the page list on the left, and
    /// on the right the preview, its destination, the type combo, and the exclude, rotate and zoom
    /// buttons.
    /// </summary>
    void BuildReview() {
        var layout = Theme.Stack(65, 0);
        layout.Padding = new Padding(18, 8, 18, 12);
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        top.Controls.Add(Theme.Label("Nom commun", Theme.Strong), 0, 0); top.Controls.Add(vehicle, 1, 0); top.Controls.Add(sourceName, 1, 1);
        sourceName.ForeColor = Theme.Muted;
        vehicle.AccessibleName = "Numéro, marque et immatriculation";
        layout.Controls.Add(top, 0, 0);
        var split = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46)); split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        var gridPane = Theme.Stack(40, 0); gridPane.Margin = new Padding(0, 0, 10, 0); gridPane.Padding = new Padding(8); gridPane.BackColor = Color.White;
        gridPane.Controls.Add(Theme.Label("Pages du scan", Theme.Strong), 0, 0);
        gridPane.Controls.Add(pages, 0, 1);
        split.Controls.Add(gridPane, 0, 0);
        var inspector = Theme.Stack(40, 0, 44, 49); inspector.Padding = new Padding(10, 8, 10, 4); inspector.BackColor = Color.White;
        var pageHeader = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty };
        pageHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pageHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var zoom = Theme.Button("Agrandir", false); zoom.Padding = new Padding(6, 1, 6, 1);
        // The header grows from two to four columns, with two more auto-size columns, so the
        // rotate buttons and the zoom button each get a cell after the page title.
        pageHeader.ColumnCount = 4;
        pageHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); pageHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rotateLeft.Padding = new Padding(6, 1, 6, 1); rotateRight.Padding = new Padding(6, 1, 6, 1);
        rotateLeft.AccessibleName = "Tourner la page vers la gauche";
        rotateRight.AccessibleName = "Tourner la page vers la droite";
        tips.SetToolTip(rotateLeft, "Tourner la page d’un quart de tour vers la gauche");
        tips.SetToolTip(rotateRight, "Tourner la page d’un quart de tour vers la droite (deux fois pour la retourner)");
        pageHeader.Controls.Add(selectedPage, 0, 0); pageHeader.Controls.Add(rotateLeft, 1, 0); pageHeader.Controls.Add(rotateRight, 2, 0); pageHeader.Controls.Add(zoom, 3, 0);
        rotateLeft.Click += async delegate { await RotateCurrent(-90); }; rotateRight.Click += async delegate { await RotateCurrent(90); };
        inspector.Controls.Add(pageHeader, 0, 0);
        inspector.Controls.Add(preview, 0, 1);
        inspector.Controls.Add(destination, 0, 2);
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        type.Anchor = AnchorStyles.Left | AnchorStyles.Right; type.Dock = DockStyle.None; type.DropDownWidth = 290;
        footer.Controls.Add(type, 0, 0); footer.Controls.Add(toggle, 1, 0);
        inspector.Controls.Add(footer, 0, 3);
        split.Controls.Add(inspector, 1, 0);
        layout.Controls.Add(split, 0, 1);
        review.Controls.Add(layout);
        pages.DrawItem += DrawPage;
        pages.SelectedIndexChanged += delegate { if (!binding) SelectPage(); };
        vehicle.TextChanged += delegate { if (!binding) RefreshReview(); };
        // After a page is restored without a type, focus goes to the type combo, since the page
        // still needs a destination.
        toggle.Click += delegate { if (current != null) { current.Excluded = !current.Excluded; RefreshReview(); if (!current.Excluded && current.Type.Length == 0) type.Focus(); } };
        // The last combo entry opens the naming dialog. Index 0 (the placeholder) or -1 clears the
        // type, and any other entry becomes the page's type. RefreshReview then rebuilds the
        // combo, which also moves the selection off the "edit" entry.
        type.SelectedIndexChanged += delegate { if (!binding && current != null) { if (type.SelectedIndex == type.Items.Count - 1) EditDocumentName(); else current.Type = type.SelectedIndex <= 0 ? "" : (string)type.SelectedItem; RefreshReview(); } };
        zoom.Click += delegate { ZoomPage(); }; preview.Click += delegate { ZoomPage(); };
    }

    /// <summary>
    /// Fills the review from a freshly loaded dossier with change handlers muted. SelectPage is
    /// then called once explicitly, because the selection change fired during binding was ignored.
    /// </summary>
    void BindReview() {
        binding = true;
        try {
            vehicle.Text = Naming.Vehicle(sourcePath);
            sourceName.Text = "Source · " + Path.GetFileName(sourcePath);
            // Row height is 76 at 96 DPI and scales with the screen DPI in the same way as the
            // result list.
            pages.ItemHeight = (int)Math.Round(76D * DeviceDpi / 96D);
            pages.BeginUpdate();
            try {
                pages.Items.Clear(); pages.Items.AddRange(dossier.Pages.ToArray()); pages.SelectedIndex = 0;
            } finally { pages.EndUpdate(); }
        } finally { binding = false; }
        SelectPage();
    }
    /// <summary>
    /// Swaps in a new preview for the selected page. The old image is detached and disposed first
    /// to free its memory; a preview error is reported but the rest of the review is still
    /// refreshed.
    /// </summary>
    void SelectPage() {
        if (current == null || dossier == null) return;
        var old = preview.Image; preview.Image = null; if (old != null) old.Dispose();
        try { preview.Image = dossier.Preview(current.Index, 1050); } catch (Exception ex) { Error(ex); }
        RefreshReview();
    }
    /// <summary>
    /// Draws one page row in one of three states: excluded (red on blush), unclassified (brown on
    /// pale yellow), or kept (green on white, with the target file name). Page numbers are shown
    /// 1-based.
    /// </summary>
    void DrawPage(object sender, DrawItemEventArgs e) {
        if (e.Index < 0 || e.Index >= pages.Items.Count) return;
        var item = (PageItem)pages.Items[e.Index];
        string title = item.Excluded ? "À écarter" : item.Type.Length == 0 ? "À classer" : "Conservée";
        string subtitle = item.Excluded ? (item.Blank ? "Verso probablement blanc" : "Écartée manuellement") : item.Type.Length == 0 ? "Choisir un document" : Naming.FileName(vehicle.Text, item.Type);
        Color back = item.Excluded ? Theme.Blush : item.Type.Length == 0 ? Color.FromArgb(255, 246, 219) : Color.White;
        Theme.DrawRow(e, item.Thumb, "Page " + (item.Index + 1) + "  ·  " + title, subtitle, back, item.Excluded ? Theme.Red : item.Type.Length == 0 ? Color.FromArgb(121, 82, 16) : Theme.Green);
    }
    /// <summary>
    /// Rebuilds the type combo for the selected page and recomputes the summary and the create
    /// button from all pages.
    /// </summary>
    void RefreshReview() {
        if (dossier == null || current == null) return; var item = current;
        binding = true;
        try {
            // Known types from Recognition.Types come first, then any custom types already on
            // pages. Empty types are dropped and case-only duplicates removed.
            var types = Recognition.Types.Concat(dossier.Pages.Select(x => x.Type)).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            type.BeginUpdate();
            try {
                type.Items.Clear(); type.Items.Add("Choisir un document…"); type.Items.AddRange(types); type.Items.Add("Saisir ou modifier le nom…");
                // Placeholder is entry 0, so a match at types[2] selects entry 3. No match gives
                // −1 + 1 = 0, the placeholder.
                type.SelectedIndex = Array.FindIndex(types, n => string.Equals(n, item.Type, StringComparison.OrdinalIgnoreCase)) + 1;
            } finally { type.EndUpdate(); }
        } finally { binding = false; }
        type.Enabled = !item.Excluded;
        toggle.Text = item.Excluded ? "Rétablir la page" : "Écarter la page"; toggle.ForeColor = item.Excluded ? Theme.Green : Theme.Red;
        selectedPage.Text = "Aperçu · Page " + (item.Index + 1);
        destination.ForeColor = item.Excluded ? Theme.Red : Theme.Ink;
        destination.Text = item.Excluded ? "Cette page sera écartée à l’export." : item.Type.Length == 0 ? "Choisissez le PDF de destination ci-dessous." : Naming.FileName(vehicle.Text, item.Type);
        pages.Invalidate();
        var included = dossier.Pages.Where(x => !x.Excluded).ToList();
        int unclassified = included.Count(x => x.Type == ""), skipped = dossier.Pages.Count - included.Count;
        // Pages whose types differ only in case go to one PDF; types "A", "a" and "B" count as 2
        // outputs.
        int outputCount = included.Where(x => x.Type != "").Select(x => x.Type).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        bool validName = Naming.Valid(vehicle.Text);
        // Messages in priority order: invalid common name, then no kept page, then pages left to
        // classify, and only then the kept and excluded counts.
        summary.Text = !validName ? "Vérifiez le nom commun des fichiers." : included.Count == 0 ? "Rétablissez au moins une page." : unclassified > 0 ? unclassified + (unclassified == 1 ? " page à classer" : " pages à classer") : included.Count + (included.Count == 1 ? " page conservée" : " pages conservées") + "   ·   " + skipped + (skipped <= 1 ? " écartée" : " écartées");
        // Creation needs no running work, a valid name, at least one kept page and no kept page
        // without a type.
        action.Enabled = !busy && validName && included.Count > 0 && unclassified == 0; action.Text = outputCount > 0 ? "Créer " + (outputCount == 1 ? "le PDF" : "les " + outputCount + " PDF") : "Créer les PDF";
    }

    /// <summary>
    /// Rotates the selected page by a quarter turn and re-renders its preview. If the page is kept
    /// but still unclassified, its title is read again in the background, since the new orientation
    /// may make it readable.
    /// </summary>
    async Task RotateCurrent(int delta) {
        // The item is captured before any await, so the result is applied to the page that was
        // rotated even if the selection changes meanwhile.
        var item = current; if (busy || dossier == null || item == null) return;
        try { dossier.SetRotation(item, item.Rotation + delta); }
        catch (Exception ex) { Error(ex); return; }
        SelectPage();
        if (item.Excluded || item.Type.Length > 0) return;
        busy = true; rotateLeft.Enabled = rotateRight.Enabled = false; summary.Text = "Lecture du titre…";
        try {
            string detected = await Task.Run(() => dossier.Identify(item));
            // The type is checked again after the await; the combo stays usable during the read,
            // and a type the user chose meanwhile is kept.
            if (detected.Length > 0 && item.Type.Length == 0) {
                // Recto is set true only when the detected title is "Carte grise". The new type
                // comes from Naming.Next, given the detected title and the types of every other
                // page.
                item.Recto = detected == "Carte grise";
                item.Type = Naming.Next(detected, dossier.Pages.Where(x => x != item).Select(x => x.Type));
            }
        } catch (Exception ex) { Error(ex); }
        finally { busy = false; rotateLeft.Enabled = rotateRight.Enabled = true; RefreshReview(); }
    }

    /// <summary>
    /// Shows the selected page in a maximized window at a higher preview setting (1900 against 1050
    /// for the side preview). The image, form and controls are disposed when the window closes.
    /// </summary>
    void ZoomPage() {
        if (busy || dossier == null || current == null) return;
        try {
            using (var image = dossier.Preview(current.Index, 1900))
            using (var dialog = new Form { Text = selectedPage.Text, WindowState = FormWindowState.Maximized, StartPosition = FormStartPosition.CenterParent, KeyPreview = true })
            using (var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Paper })
            using (var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = image, Cursor = Cursors.Hand }) {
                bool enlarged = false;
                // Each click toggles between fitting the window and the image's own size; in the
                // second mode the auto-scroll panel lets the user pan.
                picture.Click += delegate { enlarged = !enlarged; picture.Dock = enlarged ? DockStyle.None : DockStyle.Fill; if (enlarged) { picture.Location = Point.Empty; picture.Size = image.Size; } };
                dialog.Text += "   ·   Cliquez pour zoomer   ·   Échap pour fermer";
                // KeyPreview lets the form see Escape even when the picture has focus.
                dialog.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) dialog.Close(); };
                scroller.Controls.Add(picture); dialog.Controls.Add(scroller); dialog.ShowDialog(this);
            }
        }
        catch (Exception ex) { Error(ex); }
    }
}
}
