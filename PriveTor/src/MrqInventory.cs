/*
 * Builds a Windows Forms panel that compares, for each render task, the Movie Render Queue
 * settings that were submitted, the ones read back at runtime, and the UE defaults from a project
 * catalog. The constructor lays out the controls, fills the task picker, wires the events and
 * calls Refresh. Refresh fingerprints the catalog file, the runtime record files and the live
 * receipt. When nothing has changed, it only re-renders any selected verification text. Otherwise
 * it reloads the catalog and records, rebuilds the scope picker and calls BuildTree. BuildTree
 * merges entries per class path into Setting rows grouped by category, and ShowNode shows either
 * the value grid or plain text for the chosen node.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

/// <summary>UE 可用设置、配置、提交值和运行读回合并为一页。</summary>
internal sealed class MrqInventory
{
    /// <summary>
    /// One tree row: one occurrence of a class path, with its submitted entry, its runtime-observed
    /// entry and the first catalog entry for that path. Id joins the path and the occurrence index,
    /// so repeated entries of the same class stay apart.
    /// </summary>
    private sealed class Setting
    {
        public string Id, Path, Label, Category;
        public MrqSettingEntry Submitted, Observed, Default;
    }
    /// <summary>
    /// One choice in the view picker: the entry arrays to compare, plus the receipt that
    /// verification reports read. ToString supplies the text the combo box displays.
    /// </summary>
    private sealed class Scope
    {
        public string Id, Title, Note;
        public MrqSettingEntry[] Submitted, Observed;
        public Receipt Verification;
        public override string ToString() { return Title; }
    }
    /// <summary>
    /// A shared empty array, used in place of null so the LINQ chains below need no null checks.
    /// </summary>
    private static readonly MrqSettingEntry[] Empty = new MrqSettingEntry[0];
    public const string Caption = "Movie Render Queue 参数详情";
    /// <summary>
    /// Keyed by short class name with ordinal comparison. Only these three classes get a
    /// verification node, whose Tag is the function that formats a report from an MrqSettingsView.
    /// </summary>
    private static readonly Dictionary<string, Func<MrqSettingsView, string>> VerificationReports =
        new Dictionary<string, Func<MrqSettingsView, string>>(StringComparer.Ordinal)
    {
        {"MoviePipelineAntiAliasingSetting", view => view.AntiAliasingDetails},
        {"MoviePipelineGameOverrideSetting", view => view.GameOverrideDetails},
        {"MoviePipelineHighResSetting", view => view.HighResolutionDetails}
    };
    private readonly RenderJob job;
    private readonly RenderItem[] tasks;
    private readonly string folder;
    private readonly string catalogPath;
    private readonly MrqManifest manifest;
    private readonly string manifestIssue;
    /// <summary>
    /// Note shown above the tree. It is set by LoadCatalog and also used as the Note of the
    /// catalog-only scope.
    /// </summary>
    private string catalogSource;
    /// <summary>
    /// Key of the last state that Refresh built. An equal key makes Refresh skip the rebuild.
    /// </summary>
    private string lastFingerprint;
    /// <summary>
    /// True while Refresh refills the scope picker, so that the picker's change events do not
    /// rebuild the tree part-way through.
    /// </summary>
    private bool replacingScopes;
    private Receipt progress;
    private readonly TableLayoutPanel layout = new TableLayoutPanel
    { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
    private readonly ComboBox task = Picker("MRQ 任务"), scope = Picker("要查看的配置");
    private readonly TextBox search = new TextBox { Dock = DockStyle.Fill, AccessibleName = "搜索设置或参数" };
    private readonly Label source = LabelFor(""), heading = LabelFor("");
    private readonly TreeView tree = new TreeView
    { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true, AccessibleName = "设置、导出和渲染项目" };
    private readonly TextBox info = new TextBox
    { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
      BorderStyle = BorderStyle.None, AccessibleName = "参数说明" };
    private readonly DataGridView values = CreateGrid();
    /// <summary>
    /// Stays empty until the first Refresh calls LoadCatalog.
    /// </summary>
    private MrqSettingEntry[] catalog = Empty;
    public Control View { get { return layout; } }
    /// <summary>
    /// Sets SelectedIndex before attaching the task handler, so picking the first task does not
    /// trigger a Refresh; the explicit Refresh at the end performs the single initial build.
    /// </summary>
    public MrqInventory(RenderJob job, string folder, Receipt progress)
    {
        this.job = job; this.folder = folder; tasks = job.jobs ?? new RenderItem[0];
        // Cached catalog location under the project folder's Saved directory. Refresh also uses
        // its write time as part of the fingerprint.
        catalogPath = Path.Combine(Path.GetDirectoryName(job.project), "Saved", "SelvefenRender", "mrq-catalog.json");
        // The saved queue manifest is loaded only when a folder is given and some task has neither
        // saved entries nor a graph, because only such tasks recover settings from it in
        // AddTaskScopes. Only the file-name part of job.manifest is used (default queue.utxt),
        // resolved inside folder; TryLoad receives the hash and reports failures through
        // manifestIssue.
        if (folder != null && tasks.Any(item => item != null && Entries(item.mrq_settings).Length == 0
            && string.IsNullOrEmpty(item.graph)))
            manifest = MrqManifest.TryLoad(Path.Combine(folder, Path.GetFileName(job.manifest ?? "queue.utxt")),
                job.manifest_sha256, out manifestIssue);
        BuildPanel();
        // Items are numbered from one, for example "3  name", and a null task shows its number
        // only.
        for (int i = 0; i < tasks.Length; i++)
            task.Items.Add((i + 1) + "  " + (tasks[i] == null ? "" : tasks[i].name));
        // With no tasks, one placeholder item keeps SelectedIndex at 0; since 0 then lies outside
        // tasks, Refresh shows only the catalog scope.
        if (task.Items.Count == 0) task.Items.Add("工程可用项目");
        task.Enabled = tasks.Length > 1;
        // Starts on the receipt's job_index, or on jobs_completed when that is absent, clamped to
        // the list. Example: jobs_completed 5 with three tasks selects index 2.
        int selected = progress == null ? 0 : (progress.job_index ?? progress.jobs_completed);
        task.SelectedIndex = Math.Max(0, Math.Min(selected, task.Items.Count - 1));
        // Changing task reuses the last receipt passed to Refresh.
        task.SelectedIndexChanged += (sender, args) => Refresh(this.progress);
        scope.SelectedIndexChanged += (sender, args) => { if (!replacingScopes) BuildTree(); };
        search.TextChanged += (sender, args) => BuildTree();
        tree.AfterSelect += (sender, args) => ShowNode(args.Node);
        Refresh(progress);
    }
    /// <summary>
    /// Outer rows: a 33-pixel toolbar, a 24-pixel row for the catalog note, and the split view in
    /// the remaining space.
    /// </summary>
    private void BuildPanel()
    {
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var controls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Margin = Padding.Empty };
        // Each pass adds an auto-sized label column followed by a percentage column for its
        // control, giving the six columns that ColumnCount declares.
        foreach (var width in new[] { 33F, 36F, 31F })
        { controls.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width)); }
        controls.Controls.Add(LabelFor("任务"), 0, 0); controls.Controls.Add(task, 1, 0);
        controls.Controls.Add(LabelFor("查看"), 2, 0); controls.Controls.Add(scope, 3, 0);
        controls.Controls.Add(LabelFor("搜索"), 4, 0); controls.Controls.Add(search, 5, 0);
        layout.Controls.Add(controls, 0, 0); layout.Controls.Add(source, 0, 1);
        // The explicit width leaves room for SplitterDistance 237 within both minimum panel sizes
        // (895 − 237 = 658, more than 310) before docking resizes the control.
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(895, 380), SplitterDistance = 237,
            Panel1MinSize = 150, Panel2MinSize = 310 };
        split.Panel1.Controls.Add(tree);
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
            Padding = new Padding(3, 0, 0, 0) };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        right.Controls.Add(heading, 0, 0);
        // The grid and the text box both fill the same panel; ShowNode toggles Visible so that
        // only one of them shows.
        var detail = new Panel { Dock = DockStyle.Fill };
        detail.Controls.Add(values); detail.Controls.Add(info);
        right.Controls.Add(detail, 0, 1);
        split.Panel2.Controls.Add(right);
        layout.Controls.Add(split, 0, 2);
    }
    /// <summary>
    /// Stores the receipt and rebuilds only when the fingerprint differs from the previous call, so
    /// it can be called repeatedly with fresh progress.
    /// </summary>
    public void Refresh(Receipt updated)
    {
        progress = updated;
        int index = task.SelectedIndex;
        // Runtime record files for the selected task share this prefix; index 0 gives
        // "mrq-runtime-001-".
        string prefix = "mrq-runtime-" + (index + 1).ToString("000") + "-";
        FileInfo[] files = RuntimeFiles(prefix);
        // The receipt counts as live only when its current task is the selected one.
        bool live = progress != null
            && (progress.job_index ?? progress.jobs_completed) == index;
        // Joins the task index, the catalog write time, each runtime file's name and write time,
        // and, for a live receipt, its shot number, whether runtime settings exist, and the error.
        // A missing catalog file yields a constant time, so the key stays stable.
        string fingerprint = index + "|" + File.GetLastWriteTimeUtc(catalogPath).Ticks + "|"
            + string.Join("|", files.Select(file => file.Name + ":" + file.LastWriteTimeUtc.Ticks))
            + "|" + (live ? progress.shot_number + ":"
                + (progress.mrq_runtime != null) + ":" + progress.mrq_runtime_error : "");
        // Unchanged state: only a selected verification node is refreshed, because its report
        // reads status.json anew and may differ even though the key has not changed.
        if (fingerprint == lastFingerprint)
        {
            var report = tree.SelectedNode == null ? null
                : tree.SelectedNode.Tag as Func<MrqSettingsView, string>;
            if (report != null) ShowVerification(report);
            return;
        }
        lastFingerprint = fingerprint;
        LoadCatalog();
        // Keeps records that parse and match this job id and task index, have a positive shot
        // number and carry settings, then orders them by shot number.
        MrqRuntimeRecord[] records = files.Select(file => ReadOptional<MrqRuntimeRecord>(file.FullName))
            .Where(record => record != null && record.job_id == job.job_id
                && record.job_index == index && record.shot_number > 0 && record.settings != null)
            .OrderBy(record => record.shot_number).ToArray();
        // Remembers the selected scope's Id so that the same view can be reselected after the list
        // is rebuilt.
        string selected = scope.SelectedItem == null ? "" : ((Scope)scope.SelectedItem).Id;
        replacingScopes = true;
        scope.BeginUpdate();
        scope.Items.Clear();
        // The placeholder index, or a null task, falls back to a single catalog-only scope.
        if (index >= 0 && index < tasks.Length && tasks[index] != null)
            AddTaskScopes(index, tasks[index], records, live ? progress : null);
        else scope.Items.Add(new Scope { Id = "catalog", Title = "工程可用项目", Note = catalogSource });
        // Defaults to the first scope (main or catalog); the loop starts at 1 and switches to a
        // later scope whose Id matches the remembered one.
        scope.SelectedIndex = 0;
        for (int i = 1; i < scope.Items.Count; i++) if (((Scope)scope.Items[i]).Id == selected) scope.SelectedIndex = i;
        scope.Enabled = scope.Items.Count > 1;
        scope.EndUpdate();
        replacingScopes = false;
        BuildTree();
    }
    /// <summary>
    /// Reads status.json on every call, so each verification report uses the current file together
    /// with the selected scope's receipt.
    /// </summary>
    private MrqSettingsView Summary()
    {
        int index = task.SelectedIndex;
        RenderItem item = index >= 0 && index < tasks.Length ? tasks[index] : null;
        Scope selectedScope = scope.SelectedItem as Scope;
        var current = folder == null ? null
            : ReadOptional<Receipt>(Path.Combine(folder, "status.json"));
        return MrqSettingsView.Describe(item,
            selectedScope == null ? null : selectedScope.Verification, current);
    }
    /// <summary>
    /// Files are sorted by name. A missing folder or an IO or access failure gives an empty list.
    /// </summary>
    private FileInfo[] RuntimeFiles(string prefix)
    {
        if (folder == null) return new FileInfo[0];
        try
        { return new DirectoryInfo(folder).GetFiles(prefix + "*.json")
            .OrderBy(file => file.Name).ToArray(); }
        catch (IOException) { return new FileInfo[0]; }
        catch (UnauthorizedAccessException) { return new FileInfo[0]; }
    }
    /// <summary>
    /// Picks the defaults in order of preference. First, the submitted available list if any of its
    /// entries has properties. Next, the cached catalog file if it is for the same project
    /// (case-insensitive) and non-empty, with submitted entries for other class paths appended.
    /// Otherwise, the submitted list of names alone.
    /// </summary>
    private void LoadCatalog()
    {
        MrqSettingEntry[] ue = job.mrq_available ?? Empty;
        if (ue.Any(item => item != null && (item.properties ?? new MrqSettingProperty[0]).Length > 0))
        { catalog = ue; catalogSource = "UE 默认值来自提交任务时的工程目录。"; return; }
        MrqProjectCatalog cached = ReadOptional<MrqProjectCatalog>(catalogPath);
        if (cached != null && string.Equals(cached.project, job.project,
            StringComparison.OrdinalIgnoreCase) && cached.entries != null && cached.entries.Length > 0)
        {
            catalog = cached.entries.Concat(ue.Where(item => item != null &&
                !cached.entries.Any(entry => entry != null && entry.class_path == item.class_path)))
                .ToArray();
            catalogSource = "UE 默认值来自本工程最近保存的目录。";
            return;
        }
        catalog = ue;
        catalogSource = ue.Length > 0 ? "当前只有提交时保存的可用项目名称。"
            : "打开已更新插件的 UE 工程后，这里会显示工程里的可用项目。";
    }
    /// <summary>
    /// Adds the main scope, then one scope per shot override in the submitted settings, then one
    /// per runtime record.
    /// </summary>
    private void AddTaskScopes(int index, RenderItem item, MrqRuntimeRecord[] records, Receipt live)
    {
        MrqSettings submitted = item.mrq_settings;
        string note = "提交值取自任务快照。运行读回显示本任务最近有记录的离屏 UE 配置。";
        // Graph tasks keep whatever settings were submitted and only change the note.
        if (!string.IsNullOrEmpty(item.graph))
            note = "此任务使用电影渲染图。可用项目对应传统 MRQ，图配置请打开下方记录的图资产查看。";
        else if (Entries(submitted).Length == 0)
        {
            submitted = manifest == null ? null
                : manifest.ReadSettings(index, item.settings);
            note = Entries(submitted).Length > 0
                ? "旧任务已从保存的 UE 队列恢复参数，留空的项目会显示未记录。"
                : (manifestIssue ?? "此任务没有保存可读的 MRQ 配置。");
        }
        // The newest record by time is taken, not the highest shot number.
        MrqRuntimeRecord latest = records.OrderByDescending(record => record.time_utc).FirstOrDefault();
        // A live receipt with runtime settings takes precedence over the newest stored record.
        MrqSettings runtime = live != null && live.mrq_runtime != null
            ? live.mrq_runtime : (latest == null ? null : latest.settings);
        scope.Items.Add(new Scope { Id = "main", Title = "主配置", Note = note,
            Submitted = Entries(submitted), Observed = Entries(runtime),
            Verification = live != null && live.mrq_runtime != null ? live : RecordReceipt(latest) ?? live });
        var shots = submitted == null ? null : submitted.shots;
        if (shots != null)
            for (int i = 0; i < shots.Length; i++)
            {
                MrqShotSettings shot = shots[i];
                if (shot == null) continue;
                // A record matches an enabled shot with the same outer and inner names, and also
                // the same shot number when the shot has one. Disabled shots match nothing.
                MrqRuntimeRecord[] matching = records.Where(value => shot.enabled
                    && value.outer == shot.outer && value.inner == shot.inner
                    && (!shot.shot_number.HasValue || value.shot_number == shot.shot_number)).ToArray();
                // Only a single match is used; two or more matches leave the shot without a stored
                // receipt.
                Receipt saved = matching.Length == 1 ? RecordReceipt(matching[0]) : null;
                // With no stored records at all, the live receipt is used when its current
                // position resolves to this very shot object; the comparison is by reference.
                if (saved == null && records.Length == 0 && shot.enabled && live != null
                    && (object)MrqSettingsView.FindShot(submitted, live.subsequence,
                        live.camera, live.shot_number) == shot)
                    saved = live;
                var observed = saved == null ? null : MrqSettingsView.FindShot(saved.mrq_runtime,
                    shot.outer, shot.inner, saved.shot_number);
                scope.Items.Add(new Scope { Id = "shot:" + i,
                    Title = "镜头覆盖 · " + ShotName(shot.outer, shot.inner) + (shot.enabled ? "" : "（关闭）"),
                    Note = "这里只对照该镜头保存的覆盖项。其余配置可在主配置中查看。",
                    Submitted = shot.entries, Observed = observed == null ? null : observed.entries,
                    Verification = saved ?? new Receipt { subsequence = shot.outer,
                        camera = shot.inner, shot_number = shot.shot_number } });
            }
        // Each record scope compares the task's main submitted entries against that record's own
        // settings.
        foreach (var record in records)
            scope.Items.Add(new Scope { Id = "runtime:" + record.shot_number,
                Title = "运行记录 " + record.shot_number + " · " + ShotName(record.outer, record.inner),
                Note = "该镜头的运行读回记录。镜头独有的覆盖项可在「镜头覆盖」中查看。",
                Submitted = Entries(submitted), Observed = Entries(record.settings),
                Verification = RecordReceipt(record) });
    }
    /// <summary>
    /// Wraps a record as a receipt carrying its shot identity and settings; null stays null.
    /// </summary>
    private static Receipt RecordReceipt(MrqRuntimeRecord record)
    {
        return record == null ? null : new Receipt { subsequence = record.outer, camera = record.inner,
            shot_number = record.shot_number, mrq_runtime = record.settings };
    }
    /// <summary>
    /// Rebuilds the whole tree for the selected scope and search text, then tries to reselect the
    /// previous node by its Name key.
    /// </summary>
    private void BuildTree()
    {
        Scope selected = scope.SelectedItem as Scope;
        if (selected == null) return;
        string selectedName = tree.SelectedNode == null ? "" : tree.SelectedNode.Name;
        string query = search.Text.Trim();
        tree.BeginUpdate(); tree.Nodes.Clear(); source.Text = catalogSource;
        int index = task.SelectedIndex;
        RenderItem item = index >= 0 && index < tasks.Length ? tasks[index] : null;
        // The overview node's Tag is plain text, which ShowNode displays in the text box.
        TreeNode overview = tree.Nodes.Add("overview", item == null ? "工程目录" : "任务与镜头");
        overview.Tag = Overview(item, selected.Note);
        TreeNode preferred = null;
        Setting[] settings = Merge(selected).ToArray();
        // Saved verification nodes are added under the overview only when there is no search and
        // the task is not a graph task.
        if (query.Length == 0 && item != null && string.IsNullOrEmpty(item.graph))
            AddSavedVerification(overview, settings, item.mrq_settings,
                selected.Verification == null ? null : selected.Verification.mrq_runtime);
        // Known categories come first in a fixed order, then the rest alphabetically; settings
        // within a group are ordered by label.
        foreach (var group in settings.Where(set => Matches(set, query))
            .GroupBy(set => set.Category).OrderBy(group => CategoryOrder(group.Key)).ThenBy(group => group.Key))
        {
            TreeNode parent = tree.Nodes.Add("group:" + group.Key, group.Key);
            // Selecting a group node shows the scope note.
            parent.Tag = selected.Note;
            foreach (var setting in group.OrderBy(value => value.Label))
            {
                // The node key is Setting.Id, which is what the Find call below uses to restore
                // the selection after a rebuild.
                TreeNode node = parent.Nodes.Add(setting.Id, setting.Label + StateText(setting));
                node.Tag = setting; node.ToolTipText = setting.Path;
                Func<MrqSettingsView, string> report;
                // A setting whose class has a report gets a child node tagged with that report
                // function.
                if (item != null && string.IsNullOrEmpty(item.graph)
                    && VerificationReports.TryGetValue(MrqManifest.ShortClass(setting.Path), out report))
                    node.Nodes.Add(setting.Id + ":verification", "运行核验").Tag = report;
                // The first setting in the first group is the fallback selection.
                if (preferred == null) preferred = node;
            }
            parent.Expand();
        }
        // When the search hides every setting, the overview shows this message in place of the
        // note.
        if (query.Length > 0 && preferred == null) overview.Tag = "没有匹配的设置或参数。";
        // Searches all levels for the previous Name; falls back to the first setting, then to the
        // overview.
        TreeNode selectedNode = tree.Nodes.Find(selectedName, true).FirstOrDefault() ?? preferred ?? overview;
        // A restored verification child would be hidden under a collapsed setting node, so its
        // parent is expanded.
        if (selectedNode.Parent != null && selectedNode.Tag is Func<MrqSettingsView, string>)
            selectedNode.Parent.Expand();
        tree.SelectedNode = selectedNode;
        tree.EndUpdate();
        ShowNode(tree.SelectedNode);
    }
    /// <summary>
    /// Offers verification for these three classes under the overview when the submitted or runtime
    /// settings recorded that block but no tree row exists for the class.
    /// </summary>
    private static void AddSavedVerification(TreeNode overview, Setting[] settings,
        MrqSettings submitted, MrqSettings runtime)
    {
        AddSavedVerification(overview, settings, "MoviePipelineAntiAliasingSetting",
            "抗锯齿核验", (submitted != null && submitted.anti_aliasing != null)
            || (runtime != null && runtime.anti_aliasing != null));
        AddSavedVerification(overview, settings, "MoviePipelineGameOverrideSetting",
            "游戏覆盖核验", (submitted != null && submitted.game_overrides != null)
            || (runtime != null && runtime.game_overrides != null));
        AddSavedVerification(overview, settings, "MoviePipelineHighResSetting",
            "高分辨率核验", (submitted != null && submitted.high_resolution != null)
            || (runtime != null && runtime.high_resolution != null));
    }
    private static void AddSavedVerification(TreeNode overview, Setting[] settings,
        string className, string title, bool recorded)
    {
        // A class that already has a tree row gets its verification node under that row instead.
        if (!recorded || settings.Any(setting => MrqManifest.ShortClass(setting.Path) == className)) return;
        overview.Nodes.Add(className + ":verification", title).Tag = VerificationReports[className];
    }
    /// <summary>
    /// Yields rows for the union of class paths, taken in order: submitted, observed, then catalog.
    /// Within a path, the i-th submitted entry is paired with the i-th observed entry. Example: two
    /// submitted and one observed gives count 2, labels "X 1" and "X 2", with the second row's
    /// Observed null. A path found only in the catalog gives one row whose submitted and observed
    /// entries are both null.
    /// </summary>
    private IEnumerable<Setting> Merge(Scope selected)
    {
        var submitted = ByClass(selected.Submitted);
        var observed = ByClass(selected.Observed);
        var defaults = ByClass(catalog);
        foreach (string key in submitted.Keys.Concat(observed.Keys).Concat(defaults.Keys).Distinct(StringComparer.Ordinal))
        {
            MrqSettingEntry[] submittedItems = FromClass(submitted, key);
            MrqSettingEntry[] observedItems = FromClass(observed, key);
            MrqSettingEntry catalogItem = FromClass(defaults, key).FirstOrDefault();
            int count = Math.Max(1, Math.Max(submittedItems.Length, observedItems.Length));
            for (int i = 0; i < count; i++)
            {
                var submittedItem = submittedItems.ElementAtOrDefault(i);
                var observedItem = observedItems.ElementAtOrDefault(i);
                var representative = catalogItem ?? submittedItem ?? observedItem;
                // The catalog entry supplies the label and category when present; a blank label
                // falls back to the short class name.
                string label = string.IsNullOrWhiteSpace(representative.label) ? MrqManifest.ShortClass(key) : representative.label;
                yield return new Setting { Id = key + "|" + i, Path = key,
                    Label = label + (count > 1 ? " " + (i + 1) : ""),
                    Category = CategoryName(representative.category), Submitted = submittedItem,
                    Observed = observedItem, Default = catalogItem };
            }
        }
    }
    /// <summary>
    /// Entries with null or blank class paths are dropped; each group keeps the input order.
    /// </summary>
    private static Dictionary<string, MrqSettingEntry[]> ByClass(MrqSettingEntry[] entries)
    {
        return (entries ?? Empty).Where(entry => entry != null && !String.IsNullOrWhiteSpace(entry.class_path))
            .GroupBy(entry => entry.class_path, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
    }
    private static MrqSettingEntry[] FromClass(Dictionary<string, MrqSettingEntry[]> groups, string key)
    {
        MrqSettingEntry[] items;
        return groups.TryGetValue(key, out items) ? items : Empty;
    }
    /// <summary>
    /// The submitted state wins over runtime, and runtime wins over catalog-only. A submitted entry
    /// with unknown state reads as merely added.
    /// </summary>
    private static string StateText(Setting setting)
    {
        if (setting.Submitted != null && !setting.Submitted.enabled_unknown)
            return setting.Submitted.enabled ? "（已启用）" : "（已关闭）";
        if (setting.Submitted != null) return "（已添加）";
        if (setting.Observed != null)
            return setting.Observed.runtime_default ? "（运行默认）" : "（运行读回）";
        return "（UE 可用）";
    }
    /// <summary>
    /// Setting nodes fill the grid. A report node shows its report text. Any other node shows its
    /// Tag as text.
    /// </summary>
    private void ShowNode(TreeNode node)
    {
        if (node == null) return;
        Setting setting = node.Tag as Setting;
        values.Visible = setting != null; info.Visible = setting == null;
        heading.Text = node.Text;
        if (setting == null)
        {
            var report = node.Tag as Func<MrqSettingsView, string>;
            if (report != null)
            {
                // A report under a setting is titled "setting · report"; one under the overview
                // keeps its own title.
                heading.Text = node.Parent.Tag is Setting
                    ? node.Parent.Text + " · " + node.Text : node.Text;
                ShowVerification(report); return;
            }
            info.Text = Convert.ToString(node.Tag); return;
        }
        // Expanding a setting reveals its verification child, if it has one.
        if (node.Nodes.Count > 0) node.Expand();
        // The description is the first non-blank tool tip, taken in order from the submitted,
        // observed and default entries.
        string description = new[] { setting.Submitted, setting.Observed, setting.Default }
            .Where(item => item != null).Select(item => item.tool_tip).FirstOrDefault(value => !String.IsNullOrWhiteSpace(value));
        heading.AccessibleDescription = (description ?? "") + " " + setting.Path;
        // Line breaks are flattened so the description fits the one-line heading.
        heading.Text = setting.Label + StateText(setting)
            + (String.IsNullOrWhiteSpace(description) ? ""
                : " · " + description.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '));
        values.Rows.Clear();
        // The state row always comes first, so a count of one at the end means no properties were
        // found.
        values.Rows.Add("项目状态", EnabledValue(setting.Submitted),
            EnabledValue(setting.Observed),
            setting.Default == null ? "—" : "UE 可用");
        MrqSettingProperty[] submitted = Properties(setting.Submitted);
        MrqSettingProperty[] observed = Properties(setting.Observed);
        MrqSettingProperty[] defaults = Properties(setting.Default);
        // Rows cover the union of property names (ordinal) in first-appearance order: submitted,
        // then runtime, then default.
        foreach (string propertyName in submitted.Select(prop => prop.name)
            .Concat(observed.Select(prop => prop.name)).Concat(defaults.Select(prop => prop.name)).Distinct(StringComparer.Ordinal))
        {
            var submittedProperty = submitted.FirstOrDefault(prop => prop.name == propertyName);
            var observedProperty = observed.FirstOrDefault(prop => prop.name == propertyName);
            var defaultProperty = defaults.FirstOrDefault(prop => prop.name == propertyName);
            // The default property is preferred for the name, label and tool tip, since it is the
            // catalog's description.
            var representative = defaultProperty ?? observedProperty ?? submittedProperty;
            int rowNumber = values.Rows.Add(
                String.IsNullOrWhiteSpace(representative.label) ? representative.name : representative.label,
                FormatValue(submittedProperty, setting.Submitted, submitted),
                FormatValue(observedProperty, setting.Observed, observed),
                FormatValue(defaultProperty, setting.Default, defaults));
            DataGridViewCell nameCell = values.Rows[rowNumber].Cells[0];
            // The tool tip lists category, tool tip and edit condition, dropping blank lines.
            nameCell.ToolTipText = String.Join(Environment.NewLine, new[]
            {
                representative.category, representative.tool_tip,
                String.IsNullOrWhiteSpace(representative.edit_condition) ? ""
                    : "UE 编辑条件 " + representative.edit_condition
            }.Where(line => !String.IsNullOrWhiteSpace(line)));
            // Each value cell repeats its full text as a tool tip, so long values can be read.
            for (int column = 1; column < values.Columns.Count; column++)
            {
                DataGridViewCell cell = values.Rows[rowNumber].Cells[column];
                cell.ToolTipText = Convert.ToString(cell.Value);
            }
        }
        if (values.Rows.Count == 1) values.Rows.Add("此项目无已保存的可读参数。", "", "", "");
        values.ClearSelection();
    }
    /// <summary>
    /// Assigns only when the text differs, so repeated refreshes with identical text leave the box
    /// untouched.
    /// </summary>
    private void ShowVerification(Func<MrqSettingsView, string> report)
    {
        string text = report(Summary());
        if (info.Text != text) info.Text = text;
    }
    /// <summary>
    /// A null entry gives no properties; null properties and those with blank names are dropped.
    /// </summary>
    private static MrqSettingProperty[] Properties(MrqSettingEntry item)
    {
        return item == null ? new MrqSettingProperty[0] : (item.properties ?? new MrqSettingProperty[0])
            .Where(property => property != null && !String.IsNullOrWhiteSpace(property.name)).ToArray();
    }
    /// <summary>
    /// A missing property shows "—" when the whole entry is absent, and "未记录" when the entry exists
    /// without it. A non-negative element_count marks a collection and shows its count. True and
    /// False match case-insensitively. An empty value reads as "see sub-items" when a sibling is
    /// named with this name plus a dot, such as Foo and Foo.Bar.
    /// </summary>
    private static string FormatValue(MrqSettingProperty property, MrqSettingEntry origin, MrqSettingProperty[] siblings)
    {
        if (property == null) return origin == null ? "—" : "未记录";
        if (property.element_count >= 0) return property.element_count + " 项";
        if (String.Equals(property.value, "True", StringComparison.OrdinalIgnoreCase)) return "开启";
        if (String.Equals(property.value, "False", StringComparison.OrdinalIgnoreCase)) return "关闭";
        if (!String.IsNullOrEmpty(property.value)) return property.value;
        return siblings.Any(item => item.name.StartsWith(property.name + ".", StringComparison.Ordinal))
            ? "详见子项" : "（空）";
    }
    /// <summary>
    /// Unknown state is reported before enabled, and a runtime default is tagged after the on or
    /// off text.
    /// </summary>
    private static string EnabledValue(MrqSettingEntry item)
    {
        if (item == null) return "—";
        if (item.enabled_unknown) return "已添加，状态未记录";
        return (item.enabled ? "开启" : "关闭") + (item.runtime_default ? "（UE 运行默认）" : "");
    }
    /// <summary>
    /// An empty query matches everything. Otherwise label, path and category are checked first,
    /// then each property's name, label and value across all three entries.
    /// </summary>
    private static bool Matches(Setting item, string query)
    {
        if (query.Length == 0) return true;
        if (Contains(item.Label, query) || Contains(item.Path, query) || Contains(item.Category, query)) return true;
        return new[] { item.Submitted, item.Observed, item.Default }.SelectMany(Properties).Any(prop =>
            Contains(prop.name, query) || Contains(prop.label, query) || Contains(prop.value, query));
    }
    /// <summary>
    /// The comparison uses the current culture and ignores case.
    /// </summary>
    private static bool Contains(string text, string query)
    {
        return text != null && text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
    /// <summary>
    /// Starts with the scope note and project path; task details follow only when a task is
    /// selected, with blank fields omitted.
    /// </summary>
    private string Overview(RenderItem item, string note)
    {
        var value = new StringBuilder(note).AppendLine().AppendLine().AppendLine(job.project);
        if (item == null) return value.ToString();
        value.AppendLine().AppendLine("关卡  " + item.map).AppendLine("序列  " + item.sequence);
        if (!String.IsNullOrWhiteSpace(item.graph))
            value.AppendLine("电影渲染图  " + item.graph);
        if (item.width > 0 && item.height > 0) value.AppendLine("尺寸  " + item.width + " × " + item.height);
        if (!String.IsNullOrWhiteSpace(item.fps)) value.AppendLine("帧率  " + item.fps);
        if (!String.IsNullOrWhiteSpace(item.output_root)) value.AppendLine("输出目录  " + item.output_root);
        foreach (var shot in item.shots ?? new MrqShotReference[0])
            if (shot != null) value.AppendLine(ShotName(shot.outer, shot.inner) + (shot.enabled ? "" : "（关闭）"));
        return value.ToString();
    }
    /// <summary>
    /// Blank parts are skipped: outer "A" with a blank inner gives "A", and both blank give an
    /// empty string.
    /// </summary>
    private static string ShotName(string outer, string inner)
    {
        return String.Join(" / ", new[] { outer, inner }.Where(value => !String.IsNullOrWhiteSpace(value)));
    }
    private static MrqSettingEntry[] Entries(MrqSettings settings)
    {
        return settings == null ? Empty : settings.entries ?? Empty;
    }
    /// <summary>
    /// Read and parse failures of these kinds return null, so an unreadable file counts the same as
    /// an absent one.
    /// </summary>
    private static T ReadOptional<T>(string path) where T : class
    {
        try { return JobFiles.Find<T>(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (ArgumentException) { return null; }
    }
    /// <summary>
    /// English category titles map to their Chinese names; a blank title counts as Settings, and
    /// unknown titles pass through unchanged.
    /// </summary>
    private static string CategoryName(string title)
    {
        if (title == "Settings" || string.IsNullOrWhiteSpace(title)) return "设置";
        if (title == "Render" || title == "Rendering") return "渲染";
        if (title == "Export" || title == "Exports") return "导出";
        return title;
    }
    /// <summary>
    /// Order: Settings 0, Export 1, Render 2, any other category 3.
    /// </summary>
    private static int CategoryOrder(string category)
    {
        return category == "设置" ? 0 : (category == "导出" ? 1 : (category == "渲染" ? 2 : 3));
    }
    private static ComboBox Picker(string name)
    {
        return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name };
    }
    private static Label LabelFor(string text)
    {
        return new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Text = text, AutoEllipsis = true, AutoSize = true };
    }
    /// <summary>
    /// Four columns, matching the four values that each Rows.Add call in ShowNode supplies. Sorting
    /// is disabled so the state row stays first.
    /// </summary>
    private static DataGridView CreateGrid()
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells,
            ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText,
            BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
            AccessibleName = "Movie Render Queue 参数值"
        };
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.Columns.Add("parameter", "参数"); grid.Columns.Add("submitted", "提交值");
        grid.Columns.Add("runtime", "运行读回"); grid.Columns.Add("default", "UE 默认值");
        grid.Columns[0].FillWeight = 115;
        foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        return grid;
    }
}
