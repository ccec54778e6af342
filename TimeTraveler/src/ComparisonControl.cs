/*
 * Edits the table that maps file extensions to the program that compares them, shown as a
 * two-column grid over the entries of Association.Instance. The grid is filled from the
 * association when the control loads. After that, the grid's events keep the association in step,
 * and each saved change is serialized. Begin-edit remembers the cell's old value, validation
 * checks the new text, and end-edit deletes the old pair and adds the new one through SaveRow.
 * Selection changes take a snapshot of the selected pairs, which row removal later deletes; they
 * also drop an incomplete row and save any row whose save is pending. The handlers coordinate
 * through shared row indexes and flags, so the order in which the grid raises its events matters.
 * A test path creates two empty files with the row's extension and runs the row's program on them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Linq;

using Versioning;

namespace TimeTraveler {
        /// <summary>
        /// Grid editor for the mapping from file extensions to the comparison program that opens
        /// them; each edit is written straight to the shared Association and serialized.
        /// </summary>
        public class ComparisonControl : UserControl
        {
                /// <summary>
                /// Runs once for the type, so every instance shares one resource manager; all
                /// labels, error texts and trace formats below are read from it.
                /// </summary>
                static ComparisonControl()
                {
                        s_resources = new System.ComponentModel.ComponentResourceManager (typeof(TimeTraveler));
                        s_registeredExtensions = new FileExtensions();
                }

                public ComparisonControl()
                {

                }

                /// <summary>
                /// The parameterless constructor skips InitializeComponent and event wiring, so
                /// only this overload produces a working control.
                /// </summary>
                public ComparisonControl (MessagePublisher messagePublisher)
                {
                        // Must be assigned before InitializeComponent, which passes m_publisher
                        // into the BotlDataGridView constructor.
                        m_publisher = messagePublisher;
                        InitializeComponent();
                        // Handlers can only be attached here, after InitializeComponent has
                        // created m_view.
                        m_view.CellValidating += ViewCellValueValidating;
                        m_view.RowValidating += ViewRowValidating;
                        m_view.SelectionChanged += ViewSelectionChanged;
                        m_view.BrowseButtonClick += ButtonClick;
                        m_view.RowsAdded += ViewRowsAdded;
                        m_view.RowsRemoved += ViewRowsRemoved;
                        m_view.CellBeginEdit += ViewCellBeginEdit;
                        m_view.CellEndEdit += ViewCellEndEdit;
                        // Rows are loaded on Load rather than in the constructor; LoadData
                        // detaches ViewRowsAdded for the duration of the load.
                        Load += ComparisonControlLoad;
                  }
                
                void ComparisonControlLoad (object sender, EventArgs arguments)
                {
                        Trace.TraceInformation ("ComparisonControlLoad");
                        try {
                                LoadData();
                                m_view.Enabled = true;
                        } 
                        catch (Exception e) {
                                // Errors are only traced, using a resource format filled with the
                                // exception message and stack trace; the same pattern is used by
                                // every handler in this class.
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                /// <summary>
                /// Records the row being edited and marks that a new row is in progress;
                /// ViewCellEndEdit uses the flag to save a new row only once both cells are filled.
                /// </summary>
                void ViewRowsAdded (object sender, DataGridViewRowsAddedEventArgs arguments)
                {
                        Trace.TraceInformation ("ViewRowsAdded");
                        try {
                                // When there is no current row, m_editedRow keeps whatever value
                                // it had, but m_addingRow is still set.
                                if (m_view.CurrentRow != null) {
                                        m_editedRow = m_view.CurrentRow.Index;    
                                }
                                m_addingRow = true;
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                /// <summary>
                /// Returns an empty string for every path, so every Item built in this control
                /// carries an empty command.
                /// </summary>
                string GetCommand (string path)
                {
                        return string.Empty;
                }

                /// <summary>
                /// The selection is snapshotted before anything is deleted so that ViewRowsRemoved
                /// knows which associations to remove; moving the selection is also the point where
                /// pending invalid rows are dropped and edited rows are saved.
                /// </summary>
                void ViewSelectionChanged (object sender, EventArgs arguments)
                {
                        Trace.TraceInformation ("ViewSelectionChanged: " + m_invalidRow);                
                        try {
                                if (m_view.SelectedRows != null) {
                                        // Rows missing either cell leave a null entry in the
                                        // array; the counter still advances so positions keep
                                        // matching SelectedRows.
                                        m_selection = new Item[m_view.SelectedRows.Count];                
 
                                        int i = 0;
                                        foreach (DataGridViewRow row in m_view.SelectedRows) {
                                                if ((row.Cells [0].Value != null) && (row.Cells [1].Value != null)) { 
                                                        string executable = row.Cells [1].Value.ToString();                   
                                                        // The extension text is normalized the same way
                                                        // SaveRow normalizes it before storing, so the
                                                        // snapshot rebuilds the pair as it was added and
                                                        // ViewRowsRemoved can delete it.
                                                        m_selection [i] = new Item (Item.NormalizeExtensions (row.Cells [0].Value.ToString ()), executable, GetCommand (executable));
                                                }
                                                ++i;
                                        }
                                }
                                m_publisher.Publish (null, false);                                 
                                // The last row is excluded because in a grid that allows adding
                                // rows it is the placeholder new row, which cannot be removed.
                                if ((m_invalidRow != -1) && (m_invalidRow < m_view.Rows.Count - 1)) {
                                        Trace.TraceInformation ("Deleting row " + m_invalidRow);
                                        // The incomplete row has no association: ViewRowsRemoved
                                        // must not delete those of the rows just selected.
                                        Item[] selection = m_selection;
                                        m_selection = null;
                                        // RemoveAt raises RowsRemoved during this call, which is
                                        // why the snapshot is nulled around it.
                                        m_view.Rows.RemoveAt (m_invalidRow);
                                        // The snapshot is put back so that a later deletion by the
                                        // user still removes the selected associations.
                                        m_selection = selection;
                                        m_invalidRow = -1;
                                        // The incomplete new row is gone, so no new-row save is
                                        // pending any more.
                                        m_addingRow = false;
                                }
                                if (m_editedRow != -1) {
                                        // SaveRow reads m_editedRow, so the index is cleared only
                                        // after the call.
                                        SaveRow();
                                        m_editedRow = -1;
                                }
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                /// <summary>
                /// A dirty row with an empty extension or executable is only marked here; it is
                /// deleted on the next selection change, because removing rows inside the
                /// validating event is not allowed.
                /// </summary>
                void ViewRowValidating (object sender, DataGridViewCellCancelEventArgs arguments)
                {
                        Trace.TraceInformation ("ViewRowValidating");
                        try {
                                // The placeholder row and rows the user has not changed skip the
                                // check; only a dirty, committed row can be marked invalid.
                                if ((m_view.Rows[arguments.RowIndex] == null) || 
                                   m_view.Rows[arguments.RowIndex].IsNewRow ||
                                   !m_view.IsCurrentRowDirty) {
                                        Trace.TraceInformation ("Leaving RowValidating immediately");
                                        return;
                                }             

                                // Example: extension "txt" with an empty executable cell marks the
                                // row, and so does a row whose extension was cleared.
                                if (string.IsNullOrEmpty ((string)m_view.Rows[arguments.RowIndex].Cells[0].Value) ||
                                   string.IsNullOrEmpty ((string)m_view.Rows[arguments.RowIndex].Cells[1].Value)) {
                                        // Only one index is kept, so a second invalid row replaces
                                        // the first before it is deleted.
                                        m_invalidRow = arguments.RowIndex;
                                }
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                /// <summary>
                /// Empty values are not rejected here; empty rows are handled by ViewRowValidating.
                /// m_doNotValidate is set at the end of an edit so that focus changes after a
                /// committed edit do not validate again.
                /// </summary>
                void ViewCellValueValidating (object sender, DataGridViewCellValidatingEventArgs arguments)
                {
                        Trace.TraceInformation ("ViewCellValueValidating");
                        try {
                                // The error text is cleared at the start of every validation, so a
                                // corrected cell loses an earlier message even if the checks below
                                // are skipped.
                                m_view.CurrentRow.ErrorText = string.Empty;
                                if ((m_view.Rows[arguments.RowIndex] == null) || 
                                   m_view.Rows[arguments.RowIndex].IsNewRow ||
                                   !m_view.IsCurrentRowDirty ||
                                   (m_doNotValidate)) {
                                        Trace.TraceInformation ("Leaving ViewCellValidating immediately");
                                }                 
                                else if ((arguments.FormattedValue != null) && (!string.IsNullOrEmpty (arguments.FormattedValue.ToString()))) {
                                        string error;

                                        // Column 0 holds extensions and column 1 the executable,
                                        // matching the column order given to the view in
                                        // InitializeComponent.
                                        if (arguments.ColumnIndex == 0) {
                                                if (!ExtensionsValidation ((string)arguments.FormattedValue, out error)) {
                                                        // A false result with a null error does not cancel;
                                                        // only a reported error blocks leaving the cell.
                                                        if (error != null) {
                                                                m_view.CurrentRow.ErrorText = error;
                                                                // Cancelling keeps the focus in the cell until its
                                                                // value passes.
                                                                arguments.Cancel = true;
                                                        }
                                                }
                                        }
                                        else if (arguments.ColumnIndex == 1) {
                                                // ExecutableValidation always sets an error when it
                                                // returns false, so a bad executable always cancels.
                                                if (!ExecutableValidation ((string)arguments.FormattedValue, out error)) {
                                                        m_view.CurrentRow.ErrorText = error;
                                                        arguments.Cancel = true;
                                                }
                                        }
                                }
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }               
                }

                /// <summary>
                /// Deletes every association in the last selection snapshot and saves once. It
                /// relies on ViewSelectionChanged having run before the removal.
                /// </summary>
                void ViewRowsRemoved (object sender, DataGridViewRowsRemovedEventArgs arguments)
                {
                        Trace.TraceInformation ("ViewRowsRemoved");
                        try {
                                // The snapshot is null during the invalid-row removal in
                                // ViewSelectionChanged and before any selection has been taken.
                                if (m_selection == null) {
                                        return;
                                }

                                foreach (Item item in m_selection) {
                                        if (item != null) {
                                                Trace.TraceInformation ("Deleting " + item.m_extension + ", " + item.m_executable );
                                                Association.Instance.DeleteItem (item);
                                        }               
                                }
                                // Serialize runs once per removal event, even when every entry in
                                // the snapshot is null.
                                Association.Serialize();  
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                /// <summary>
                /// The value before editing is remembered so that end-edit can tell whether the
                /// cell changed and can rebuild the old association to delete it.
                /// </summary>
                void ViewCellBeginEdit (object sender, DataGridViewCellCancelEventArgs arguments)
                {
                        // A new edit starts, so validation must run again for it.
                        m_doNotValidate = false;
                        if (m_view.CurrentCell != null) {
                                // An empty cell gives null here; null and empty both count as
                                // having no previous value in ExtensionsValidation.
                                m_currentValue = (string)m_view.CurrentCell.Value;
                        }
                }

                void ViewCellEndEdit (object sender, DataGridViewCellEventArgs arguments)
                {
                        Trace.TraceInformation ("ViewCellEndEdit");
                        try {
                                m_view.CurrentRow.ErrorText = string.Empty;
                                m_doNotValidate = true;

                                // For an existing row the old pair is deleted and the new pair
                                // added, so changing a key field never leaves a stale entry. For a
                                // new row nothing is saved until both cells are non-empty.
                                if (m_currentValue != (string)m_view.CurrentCell.Value) {
                                        if (!m_addingRow)
                                        {                                              
                                                Item deleteItem;
                                                if (arguments.ColumnIndex == 0)
                                                {
                                                        string executable = (string)m_view.CurrentRow.Cells[1].Value;
                                                        // For an extension edit, the old pair is built from
                                                        // the old extension text and the current executable,
                                                        // which this edit did not change.
                                                        deleteItem = new Item (m_currentValue, executable, GetCommand (executable));
                                                }
                                                else
                                                {
                                                        string oldExecutable = m_currentValue;
                                                        // For an executable edit, the old pair is built from
                                                        // the unchanged extension and the old executable.
                                                        deleteItem = new Item (Item.NormalizeExtensions ((string)m_view.CurrentRow.Cells[0].Value), oldExecutable,
                                                                               GetCommand (oldExecutable));
                                                }
                                                Association.Instance.DeleteItem (deleteItem);
                                                if (m_view.CurrentRow != null) {
                                                        // SaveRow reads m_editedRow, so it is set first. It
                                                        // is not cleared here, so the next selection change
                                                        // calls SaveRow again; if the association already
                                                        // holds that pair, SaveRow returns false and nothing
                                                        // is serialized.
                                                        m_editedRow = m_view.CurrentRow.Index;
                                                        SaveRow();
                                                }
                                        } else if (!string.IsNullOrEmpty ((string)m_view.CurrentRow.Cells [0].Value)
                                                  && !string.IsNullOrEmpty ((string)m_view.CurrentRow.Cells [1].Value)) {
                                                // Once saved, the row counts as existing, so later
                                                // edits go through the delete-and-add path.
                                                m_addingRow = false;
                                                if (m_view.CurrentRow != null) {
                                                        m_editedRow = m_view.CurrentRow.Index;
                                                        SaveRow();
                                                }
                                        }                                       
                                }
                                // Reset so the next edit starts with no old value and
                                // ExtensionsValidation checks the whole new value for duplicates.
                                m_currentValue = string.Empty;
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                void ButtonClick (object sender, EventArgs arguments)
                {
                        try {
                                OpenFileDialog fileDialog = new OpenFileDialog();

                                if (fileDialog.ShowDialog() == DialogResult.OK) {
                                        // The chosen path is written only into an active text-box
                                        // editor; if no cell is being edited, the choice is
                                        // dropped. Writing to the editor means the value goes
                                        // through the usual validation and end-edit when the edit
                                        // is committed.
                                        DataGridViewTextBoxEditingControl dataGridTextEdit = (m_view.EditingControl as DataGridViewTextBoxEditingControl);

                                        if (dataGridTextEdit != null) {
                                                dataGridTextEdit.Text = fileDialog.FileName;
                                        }
                                }
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                /// <summary>
                /// ViewRowsAdded is detached during the bulk load so that loaded rows are not
                /// treated as user-added rows awaiting a save.
                /// </summary>
                private void LoadData()
                {       
                        Association association = Association.Instance;

                        m_view.RowsAdded -= ViewRowsAdded;
                        // Each entry becomes one row with its extension cell first and its
                        // executable cell second, in the order of the columns.
                        for (int i = 0; i < association.Items.GetLength (0); i++) {

                                Item item = association.Items [i];
                                DataGridViewRow dataGridRow = new DataGridViewRow();
                                DataGridViewTextBoxCell cell = new DataGridViewTextBoxCell ();
                                cell.Value = item.m_extension;
                                DataGridViewTextBoxCell cellExecutable = new DataGridViewTextBoxCell ();
                                cellExecutable.Value = item.m_executable;

                                dataGridRow.Cells.Add (cell);
                                dataGridRow.Cells.Add (cellExecutable);
                                m_view.Rows.Add (dataGridRow);
                        }
                        m_view.RowsAdded += ViewRowsAdded;
                }

                /// <summary>
                /// Uses only the first extension of the list. For example, "txt;log" gives
                /// testv1.txt and testv2.txt under local application data. Returns null when either
                /// file cannot be created.
                /// </summary>
                private string[] CreateFilesToTest (string exts)
                {
                        string localAppDataDir = Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);                        
                        string ext = exts.Split (new char[] {',', ';', '-', '/', '_', '.'})[0];  
                        string[] files = new string[] {null, null};

                        try {
                                // Both paths sit in the local application data folder, so each
                                // test overwrites the files left by an earlier failed run.
                                files [0] = Path.Combine (localAppDataDir, "testv1." + ext);
                                files [1] = Path.Combine (localAppDataDir, "testv2." + ext);
                                // just creating and cloosing the file
                                using (File.Create (files[0]))
                                {}
                                using (File.Create (files[1]))
                                {}
                         } catch (Exception e) {
                                // The failure is published with the error flag set, and null tells
                                // MenuItemTestClick not to start the program.
                                m_publisher.Publish (s_resources.GetString("TestFailed") + e.Message, true);
                                files = null;
                        }
                        return files;
                }

                /// <summary>
                /// Blocks until the comparison program exits, then deletes both test files; if the
                /// start fails, the files are left in place.
                /// </summary>
                private void ExecuteProgram (string appName, string file1, string file2)
                {               
                        ProcessStartInfo info = new ProcessStartInfo();
                        info.FileName = appName;
                        // Each path is quoted, so paths that contain spaces still reach the
                        // program as exactly two arguments.
                        info.Arguments = "\"" + file1 + "\" \"" + file2 + "\"";                              
                        try {
                                using (Process process = Process.Start (info)) {
                                        // The caller blocks until the program exits; on the UI
                                        // thread the control does not respond in the meantime.
                                        process.WaitForExit();
                                }
                                // The files are deleted only after the program has exited, because
                                // it may hold them open until then.
                                File.Delete (file1);
                                File.Delete (file2);
                        } catch (Exception e) {
                                m_publisher.Publish (s_resources.GetString("TestFailed") + e.Message, true);
                        }
                }

                private void MenuItemTestClick()
                {
                        try {
                                DataGridViewRow row = m_view.CurrentRow;
                                // An empty extension cell throws here; the exception is caught
                                // below and traced, and no files are created.
                                string[] files = CreateFilesToTest (Item.NormalizeExtensions (row.Cells [0].Value.ToString()));

                                // The program runs only when both files were created and the row
                                // has an executable.
                                if ((files != null) && (files.Length == 2) && (row.Cells.Count > 1) && (row.Cells [1].Value != null)) {                      
                                        ExecuteProgram (row.Cells[1].Value.ToString(), files[0], files[1]);
                                }
                        } catch (Exception e) {
                                Trace.TraceError (string.Format (s_resources.GetString("ComparisonControlException"), e.Message, e.StackTrace));
                        }
                }

                /// <summary>
                /// A duplicate association is reported by returning false and nothing is
                /// serialized; a row with an empty cell or an out-of-range index is skipped and
                /// still returns true.
                /// </summary>
                bool SaveRow()
                {
                        Trace.TraceInformation ("SaveRow");
                        // The range check is needed because m_editedRow is recorded before later
                        // events may have removed rows.
                        if ((m_editedRow != -1) && (m_editedRow < m_view.Rows.Count)) {
                                DataGridViewRow row = m_view.Rows [m_editedRow];
                                if ((row != null) && !string.IsNullOrEmpty ((string)row.Cells [0].Value) && !string.IsNullOrEmpty ((string)row.Cells [1].Value)) {

                                        try {

                                                string executable = row.Cells [1].Value.ToString();                  
                                                // The extension list is stored in normalized form,
                                                // the same form ViewSelectionChanged and
                                                // ViewCellEndEdit rebuild when they delete a pair.
                                                Association.Instance.AddItem (new Item (Item.NormalizeExtensions (row.Cells [0].Value.ToString ()), executable,
                                                                                       GetCommand (executable)));
                                        } catch (DuplicateException) {
                                                return false;
                                        }
                                        // Serialization follows only a successful add, so a
                                        // rejected duplicate leaves the saved file unchanged.
                                        Association.Serialize ();
                                }
                        }
                        return true;
                }

                private bool ExtensionsValidation (string extensions, out string error)
                {
                        // Starts as null; the empty check, the duplicate lookup and the character
                        // check are what may set it.
                        error = null;
                        if (string.IsNullOrEmpty (extensions)) {
                                error = s_resources.GetString("NoEmptyExtension");
                                return false;
                        }

                        // When editing an existing cell, only extensions newly added relative to
                        // the old value are checked for duplicates. Without this, the row's own
                        // previous extensions would be reported as already registered.
                        string normalized = Item.NormalizeExtensions (extensions);
                        string difference = normalized;
                        if (!string.IsNullOrEmpty (m_currentValue))
                        {
                                string oldNormalized = Item.NormalizeExtensions (m_currentValue);
                                // m_currentValue holds the cell's text from before this edit, so a
                                // brand-new cell, with no old value, has its whole list checked.
                                difference = Item.Subtract (normalized, oldNormalized);
                        }

                        // An empty difference skips the duplicate lookup entirely; otherwise
                        // ContainsExtension supplies the error text when it finds a match.
                        if (!string.IsNullOrEmpty (difference) && Association.Instance.ContainsExtension (difference, out error)) {
                                return false;
                        }

                        // The character check covers every extension in the new value, not only
                        // those that the difference step judged to be new.
                        string[] extList = Item.ParseExtensions (normalized);
                        char[] invalidChars = Path.GetInvalidFileNameChars();
                        foreach (string item in extList) {
                                string ext = item;
                                // A leading dot is allowed and removed before the
                                // invalid-character check, so ".txt" and "txt" are both accepted.
                                if ((item.Length >= 1) && (item [0] == '.')) {
                                        ext = item.Substring (1);
                                }

                                // Example: "t*t" contains a character that is invalid in file
                                // names, so it is rejected with the InvalidExtension message
                                // formatted with "t*t".
                                if (ext.LastIndexOfAny (invalidChars) != -1) {
                                        error = String.Format (s_resources.GetString("InvalidExtension"), ext);
                                        return false;
                                }
                        }
                        return true;
                }

                private bool ExecutableValidation (string executable, out string error)
                {
                        error = null;                        
                        // The placeholder text from the resources is rejected before the
                        // file-existence check.
                        if (executable == s_resources.GetString("PathParameter"))
                        {
                                error = s_resources.GetString("InvalidExecutable");
                                return false;
                        }
                        // File.Exists returns false for a directory and for a path that cannot be
                        // found, so only an existing file passes.
                        if (!File.Exists (executable))
                        {
                                error = s_resources.GetString("InvalidExecutable");
                                return false;
                        }
                        return true;
                }

                /// <summary>
                /// Builds a filled panel whose grey background shows through a one-pixel padding as
                /// a border around the grid. The extension column has a fixed width of 140 and the
                /// executable column fills the remaining width. m_publisher must already be set,
                /// because it is passed to the view.
                /// </summary>
                private void InitializeComponent()
                {
                        m_panel = new Panel();
                        m_colExtensions = new DataGridViewTextBoxColumn();
                        m_colExecutables = new DataGridViewTextBoxColumn();                      
                        m_panel.SuspendLayout();
                        this.SuspendLayout();        
                        // Display panel
                        this.Controls.Add (m_panel);
                        m_panel.Dock = DockStyle.Fill;
                        m_panel.BackColor = System.Drawing.Color.FromArgb (160, 160, 160);
                        m_panel.Margin = new System.Windows.Forms.Padding (3);
                        m_panel.Padding = new System.Windows.Forms.Padding (1, 1, 1, 1);
                        m_panel.AutoSize = true;
                        m_panel.Name = "m_panel";
                        // Column extensions
                        m_colExtensions.HeaderText = s_resources.GetString("Extensions");
                        m_colExtensions.Name = "m_colExtensions";
                        m_colExtensions.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                        m_colExtensions.Width = 140;
                        // Column executable
                        m_colExecutables.HeaderText = s_resources.GetString("Executable");
                        m_colExecutables.Name = "m_colExecutables";
                        m_colExecutables.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        // Initializing view
                        DataGridViewColumn[] columns = new DataGridViewColumn[] {m_colExtensions, m_colExecutables};
                        m_view = new BotlDataGridView (columns, 1, m_publisher);
                        m_view.Parent = m_panel;        
                        m_view.Enabled = true;
                        // Final setup        
                        this.Name = "ComparisonControl";
                        m_panel.ResumeLayout();
                        this.ResumeLayout (false);
                }

                Panel m_panel;
                BotlDataGridView m_view;
                DataGridViewTextBoxColumn m_colExtensions;
                DataGridViewTextBoxColumn m_colExecutables;
                /// <summary>
                /// Index of a row whose save is pending; -1 means nothing is pending.
                /// </summary>
                int m_editedRow = -1;
                /// <summary>
                /// Index of a dirty row with an empty cell, awaiting deletion on the next selection
                /// change; -1 means none.
                /// </summary>
                int m_invalidRow = -1;
                /// <summary>
                /// True from the moment a row is added until an end-edit leaves both of its cells
                /// filled or the row is deleted as invalid.
                /// </summary>
                bool m_addingRow;
                /// <summary>
                /// Set by end-edit and cleared by begin-edit, so cell validation only runs while an
                /// edit is open.
                /// </summary>
                bool m_doNotValidate;
                MessagePublisher m_publisher;
                /// <summary>
                /// Pairs of the rows selected at the last selection change, in SelectedRows order,
                /// with null for incomplete rows.
                /// </summary>
                Item[] m_selection;
                /// <summary>
                /// Text of the cell before the current edit; compared with the new text at end-edit
                /// and used to rebuild the old pair.
                /// </summary>
                string m_currentValue;

                private static ComponentResourceManager s_resources;

                private static Versioning.FileExtensions s_registeredExtensions;
        }
}
