using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using ZenbeRix;
using Microsoft.Win32;

namespace TimeTraveler {
  /// <summary>Provide a interface to the VSS database that allows the user to enter, modify and
  /// delete extension entries.</summary>
  public class VersioningControl : UserControl {
    /// <summary>Construct a new versoning control.</summary>
    /// <param name="ivolume">The <see cref="IVolume"/> corresponding to this control.</param>
    /// <param name="messagePublisher">The <see cref="MessagePublisher"/> that can be used for responses.</param>
    public VersioningControl(IVolume ivolume, MessagePublisher messagePublisher) {
      // Both fields are set before InitializeComponent because that method hands m_publisher to
      // the BotlDataGridView constructor. If they were moved after it, the view would receive a
      // null publisher.
      try {
        m_ivolume = ivolume;
        m_publisher = messagePublisher;
        // Create the control layout.
        InitializeComponent();
        // Add the handlers.
        m_view.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(EditingControlShowing);
        // Every handler below is attached after the layout is built. This means default texts and
        // initial Checked values set in InitializeComponent do not fire them.
        m_view.RowsAdded += new DataGridViewRowsAddedEventHandler(RowsAdded);
        m_view.RowsRemoved += new DataGridViewRowsRemovedEventHandler(RowsRemoved);
        m_view.CellValueChanged += new DataGridViewCellEventHandler(ViewCellValueChanged);
        m_view.CellValidating += new DataGridViewCellValidatingEventHandler(ViewCellValidating);
        m_view.RowValidating += new DataGridViewCellCancelEventHandler(ViewRowValidating);
        m_view.SelectionChanged += new EventHandler(ViewSelectionChanged);
        m_view.BrowseButtonClick += new BotlDataGridView.ButtonClickEventHandler(ButtonClick);
        m_allChangesButton.CheckedChanged += new EventHandler(AllChangesButtonCheckedChanged);
        m_significantChangesButton.CheckedChanged += new EventHandler(SignificantChangesButtonCheckedChanged);
        m_noVersionButton.CheckedChanged += new EventHandler(NoVersionButtonCheckedChanged);
        m_applyButton.Click += new EventHandler(ApplyButtonClick);
        m_inactivityBox.Leave += new EventHandler(InactivityBoxTextLeave);
        m_checkpointBox.Leave += new EventHandler(CheckpointBoxTextLeave);
        m_inactivityBox.TextChanged += new EventHandler(InactivityBoxTextChanged);
        m_checkpointBox.TextChanged += new EventHandler(CheckpointBoxTextChanged);
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Update the <see cref="VersioningControl"/> with the specified
    /// <see cref="Versioning.RuleSet"/> values.</summary>
    /// <remarks>
    /// <para><seealso cref="Versioning.RuleSet"/> is a structure that collectively defines
    /// the parameters for a given versioning algorithm and its data.</para>
    /// </remarks>
    /// <param name = "ruleSet">The new <see cref="Versioning.RuleSet"/> values.</param>
    public void Update(Versioning.RuleSet ruleSet) {
      try {
        if (m_view == null) {
          return;
        }
        // The new rule set is stored before the radio buttons change. Their CheckedChanged
        // handlers compare the selection against m_ruleSet, so they must see the set being loaded.
        m_ruleSet = ruleSet;
        // Inialize.
        m_view.RowCount = 1;
        // All three buttons are cleared first so the one checked below always raises
        // CheckedChanged. A null rule set returns with none of them checked.
        m_noVersionButton.Checked = false;
        m_significantChangesButton.Checked = false;
        m_allChangesButton.Checked = false;
        if (ruleSet == null) {
          return;
        }
        // Add the new entries.
        if (ruleSet.Rules != null) {
          // Inclusions are listed before exclusions. A null list adds nothing.
          foreach (string extension in ruleSet.Rules) {
            DataGridViewRow row = new DataGridViewRow();
            row.CreateCells(m_view);
            row.Cells[0].Value = RuleType.Inclusion;
            row.Cells[1].Value = extension;
            m_view.Rows.Add(row);
          }
        }
        if (ruleSet.Exclusions != null) {
          foreach (string extension in ruleSet.Exclusions) {
            DataGridViewRow row = new DataGridViewRow();
            row.CreateCells(m_view);
            row.Cells[0].Value = RuleType.Exclusion;
            row.Cells[1].Value = extension;
            m_view.Rows.Add(row);
          }
        }
        // Set the significant versions parameters.
        if (ruleSet.AlgorithmName != null && ruleSet.AlgorithmName == Versioning.SignificantVersionsAlgorithm.Name) {
          // The boxes are blanked so values from a previously loaded set cannot remain when this
          // set lacks a parameter.
          m_inactivityBox.Text = null;
          m_checkpointBox.Text = null;
          if (ruleSet.Parameters != null) {
            if (ruleSet.Parameters.ContainsKey(Versioning.SignificantVersionsAlgorithm.InactivityPeriodParameterName)) {
              m_inactivityBox.Text = ruleSet.Parameters[Versioning.SignificantVersionsAlgorithm.InactivityPeriodParameterName];
            }
            if (ruleSet.Parameters.ContainsKey(Versioning.SignificantVersionsAlgorithm.CheckpointNumberOfChangesParameterName)) {
              m_checkpointBox.Text = ruleSet.Parameters[Versioning.SignificantVersionsAlgorithm.CheckpointNumberOfChangesParameterName];
            }
          }
          // If there is no value for either parameter, fill it in with a default.
          m_inactivityBox.Text = string.IsNullOrEmpty(m_inactivityBox.Text) ? Versioning.SignificantVersionsAlgorithm.DefaultInactivityPeriod : m_inactivityBox.Text;
          // Missing or empty values fall back to the defaults. This keeps both boxes non-empty
          // whenever Significant Changes is shown.
          m_checkpointBox.Text = string.IsNullOrEmpty(m_checkpointBox.Text) ? Versioning.SignificantVersionsAlgorithm.DefaultCheckpointNumberOfChanges : m_checkpointBox.Text;
          m_significantChangesButton.Checked = true;
        } else if (ruleSet.AlgorithmName != null && ruleSet.AlgorithmName == Versioning.AllVersionsAlgorithm.Name) {
          m_allChangesButton.Checked = true;
        } else {
          // Any algorithm name that is null or not recognized is shown as no versioning.
          m_noVersionButton.Checked = true;
        }
        // This is done last because adding rows, setting texts and checking buttons above all
        // raise events that enable Apply. A freshly loaded set must start with nothing to apply.
        m_applyButton.Enabled = false;
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the TextChanged event for the inactivity period text box.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    public void InactivityBoxTextChanged(object sender, EventArgs arguments) {
      try {
        m_applyButton.Enabled = true;
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the TextChanged event for the checkpoint changes text box.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    public void CheckpointBoxTextChanged(object sender, EventArgs arguments) {
      try {
        m_applyButton.Enabled = true;
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the Leave event for the inactivity period text box.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    public void InactivityBoxTextLeave(object sender, EventArgs arguments) {
      try {
        // An empty value disables Apply and leaves an error on the status bar until the box is
        // corrected.
        if (string.IsNullOrEmpty(m_inactivityBox.Text)) {
          // Can't be empty.
          m_applyButton.Enabled = false;
          if (m_publisher != null) {
            m_publisher.Publish(s_resources.GetString("InactivityCannotBeEmpty"), true);
          }
          return;
        } else if (m_ruleSet.Parameters == null || !m_ruleSet.Parameters.ContainsKey(Versioning.SignificantVersionsAlgorithm.InactivityPeriodParameterName) || m_inactivityBox.Text != m_ruleSet.Parameters[Versioning.SignificantVersionsAlgorithm.InactivityPeriodParameterName]) {
          // Validate the string.
          try {
            Versioning.SignificantVersionsAlgorithm.ValidateParameter(Versioning.SignificantVersionsAlgorithm.InactivityPeriodParameterName, m_inactivityBox.Text);
            m_applyButton.Enabled = true;
          } catch (Versioning.VersioningException exception) {
            // Invalid setting.
            m_applyButton.Enabled = false;
            if (m_publisher != null) {
              m_publisher.Publish(exception.Message, true);
            }
            return;
          }
        }
        // All is valid, clear the status bar.
        if (m_publisher != null) {
          // An empty, non-error message clears any earlier validation error.
          m_publisher.Publish("", false);
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the Leave event for the checkpointed changes text box.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    public void CheckpointBoxTextLeave(object sender, EventArgs arguments) {
      try {
        if (string.IsNullOrEmpty(m_checkpointBox.Text)) {
          // Can't be empty.
          m_applyButton.Enabled = false;
          if (m_publisher != null) {
            m_publisher.Publish(s_resources.GetString("CheckpointCannotBeEmpty"), true);
          }
          return;
        } else if (m_ruleSet.Parameters == null || !m_ruleSet.Parameters.ContainsKey(Versioning.SignificantVersionsAlgorithm.CheckpointNumberOfChangesParameterName) || m_checkpointBox.Text != m_ruleSet.Parameters[Versioning.SignificantVersionsAlgorithm.CheckpointNumberOfChangesParameterName]) {
          // Validate the string.
          try {
            Versioning.SignificantVersionsAlgorithm.ValidateParameter(Versioning.SignificantVersionsAlgorithm.CheckpointNumberOfChangesParameterName, m_checkpointBox.Text);
            m_applyButton.Enabled = true;
          } catch (Exception exception) {
            // Invalid setting.
            m_applyButton.Enabled = false;
            if (m_publisher != null) {
              m_publisher.Publish(exception.Message, true);
            }
            return;
          }
        }
        // All is valid, clear the status bar.
        if (m_publisher != null) {
          m_publisher.Publish("", false);
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the CheckedChanged event for the All Changes button.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void AllChangesButtonCheckedChanged(object sender, EventArgs arguments) {
      try {
        if (m_publisher != null) {
          m_publisher.Publish(null, false);
        }
        // Apply is enabled only when this choice differs from the loaded algorithm. It stays as is
        // when the loaded set has no algorithm name.
        if (m_allChangesButton.Checked && m_ruleSet.AlgorithmName != null && m_ruleSet.AlgorithmName != Versioning.AllVersionsAlgorithm.Name) {
          if (!m_applyButton.Enabled) {
            m_applyButton.Enabled = true;
          }
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the CheckedChanged event for the Significant Changes button.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void SignificantChangesButtonCheckedChanged(object sender, EventArgs arguments) {
      try {
        if (m_publisher != null) {
          m_publisher.Publish(null, false);
        }
        if (m_significantChangesButton.Checked) {
          if (m_ruleSet.AlgorithmName != null && m_ruleSet.AlgorithmName != Versioning.SignificantVersionsAlgorithm.Name) {
            if (!m_applyButton.Enabled) {
              m_applyButton.Enabled = true;
            }
          }
          // The parameter boxes are visible only while Significant Changes is selected. Leaving
          // that choice hides them again.
          m_parameterBox.Visible = true;
        } else {
          m_parameterBox.Visible = false;
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        if (m_publisher != null) {
          m_publisher.Publish(null, false);
        }
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the CheckedChanged event for the No Changes button.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void NoVersionButtonCheckedChanged(object sender, EventArgs arguments) {
      try {
        if (m_publisher != null) {
          m_publisher.Publish(null, false);
        }
        if (m_noVersionButton.Checked && m_ruleSet.AlgorithmName != null && m_ruleSet.AlgorithmName != Versioning.NoVersionAlgorithm.Name) {
          if (!m_applyButton.Enabled) {
            m_applyButton.Enabled = true;
          }
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Check if the current selection rectangle intersects the invalid row, and remove
    /// the row if it does.</summary>
    /// <remarks><para>We wait to remove the invalid row, if it exists, until the selection changes
    /// so that the cursor doesn't move to the bottom row. If the row is dirty, we can't remove it
    /// until we successfully commit changes.</para></remarks>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void ViewSelectionChanged(object sender, EventArgs arguments) {
      Trace.TraceInformation("ViewSelectionChanged");
      try {
        if (m_publisher != null) {
          m_publisher.Publish(null, false);
        }
        // Removal of an empty row is deferred from RowValidating to this point. Resetting the
        // field to -1 afterwards stops the same index from being removed on the next selection
        // change.
        if (m_invalidRow != -1) {
          Trace.TraceInformation("Deleting row " + m_invalidRow);
          m_view.Rows.RemoveAt(m_invalidRow);
          m_invalidRow = -1;
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the RowValidating event.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void ViewRowValidating(object sender, DataGridViewCellCancelEventArgs arguments) {
      Trace.TraceInformation("ViewRowValidating");
      try {
        // Ignore this new row and row that are not dirty.
        if (m_view.Rows[arguments.RowIndex] == null || m_view.Rows[arguments.RowIndex].IsNewRow || !m_view.IsCurrentRowDirty) {
          Trace.TraceInformation("Leaving ViewRowValidating immediately");
          return;
        }
        // Check if the row is empty, and just remove it if it is.
        string ruleText = (string)m_view.Rows[arguments.RowIndex].Cells[1].Value;
        if (string.IsNullOrEmpty(ruleText)) {
          // Since the current cursor is "locked" in this row, we can't remove it now; instead
          // we'll wait for the selection change to happen before removing the row.
          m_invalidRow = arguments.RowIndex;
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the CellValidating event.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void ViewCellValidating(object sender, DataGridViewCellValidatingEventArgs arguments) {
      Trace.TraceInformation("ViewCellValidating");
      try {
        // Ignore this new row and row that are not dirty.
        if (m_view.Rows[arguments.RowIndex] == null || m_view.Rows[arguments.RowIndex].IsNewRow || !m_view.IsCurrentRowDirty) {
          Trace.TraceInformation("Leaving ViewCellValidating immediately");
          return;
        }
        // Check for duplicates and valid extensions.
        if (m_view.Columns[arguments.ColumnIndex].Name == "Rule" && arguments.FormattedValue != null && !string.IsNullOrEmpty(arguments.FormattedValue.ToString())) {
          string value = arguments.FormattedValue.ToString();
          try {
            // A rule that ValidateRule rejects sets the row error text. Cancelling keeps the user
            // in the cell until it is fixed.
            Versioning.RuleSet.ValidateRule(value);
          } catch (Versioning.VersioningException exception) {
            m_view.Rows[arguments.RowIndex].ErrorText = exception.Message;
            arguments.Cancel = true;
          }
          // And a duplicate.
          if (IsRuleInView(value, arguments.RowIndex)) {
            m_view.Rows[arguments.RowIndex].ErrorText = "Rule already exists";
            arguments.Cancel = true;
          }
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the Click event for the Apply button.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void ApplyButtonClick(object sender, EventArgs arguments) {
      try {
        // Create the new rule set.
        if (m_publisher != null) {
          // Busy is signalled before the set is built. The no-change path below returns without
          // clearing it.
          m_publisher.Busy(true);
        }
        Versioning.RuleSet ruleSet = new Versioning.RuleSet();
        ruleSet.Name = "General";
        ruleSet.Drive = m_ivolume.GetDriveLetter();
        // Set the algorithm.
        if (m_noVersionButton.Checked) {
          ruleSet.AlgorithmName = Versioning.NoVersionAlgorithm.Name;
        } else if (m_allChangesButton.Checked) {
          ruleSet.AlgorithmName = Versioning.AllVersionsAlgorithm.Name;
        } else if (m_significantChangesButton.Checked) {
          ruleSet.AlgorithmName = Versioning.SignificantVersionsAlgorithm.Name;
          // Set the parameter values.  Higher level code will check if these changed or are proper.
          if (ruleSet.Parameters == null) {
            ruleSet.Parameters = new Dictionary<string, string>();
          }
          // Raw box texts are copied here without checks. Validation depends on the Leave handlers
          // and on later code.
          ruleSet.Parameters[Versioning.SignificantVersionsAlgorithm.InactivityPeriodParameterName] = m_inactivityBox.Text;
          ruleSet.Parameters[Versioning.SignificantVersionsAlgorithm.CheckpointNumberOfChangesParameterName] = m_checkpointBox.Text;
        }
        // Add the new rules.
        for (int index = 0; index < m_view.RowCount; index++) {
          DataGridViewRow row = m_view.Rows[index];
          // The placeholder row, and any row whose type was never set, has a null type and is
          // skipped.
          if (row.Cells[0].Value != null) {
            if ((RuleType)row.Cells[0].Value == RuleType.Inclusion) {
              ruleSet.AddRule((string)row.Cells[1].Value);
            } else if ((RuleType)row.Cells[0].Value == RuleType.Exclusion) {
              ruleSet.AddExclusion((string)row.Cells[1].Value);
            }
          }
        }
        // If the built set compares equal to the loaded one, nothing is sent. The user is told
        // there is no change and Apply is disabled.
        if (m_ruleSet != null && Versioning.RuleSet.Compare(m_ruleSet, ruleSet)) {
          m_publisher.Publish(s_resources.GetString("NoChange"),true);
          m_applyButton.Enabled = false;
          return;
        }
        // And try to set the versioning.
        if (m_ivolume != null) {
          if (m_publisher != null) {
            m_publisher.Busy(true);
          }
          // The change is applied asynchronously. The callback may arrive on another thread and is
          // marshalled in ApplyButtonClickCompletion.
          SetVersioningAsyncOperation op = new SetVersioningAsyncOperation(m_ivolume);
          op.RuleSet = ruleSet;
          op.Callback = new AsyncOperationCallback(ApplyButtonClickCompletion);
          m_ivolume.SetVersioning(op);
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        if (m_publisher != null) {
          m_publisher.Publish(exception.Message, true);
        }
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Delegate to handle cross-thread updates to the document list and indicator.</summary>
    /// <param name = "op">The <see cref = "SetVersioningAsyncOperation"/> to handle at the completion 
    /// of a <see cref = "Versioning.Rule"/> set change.</param>
    private delegate void ApplyButtonClickDelegate(SetVersioningAsyncOperation op);

    /// <summary>Load the <see cref = "Versioning.Rule"/> from the specified <see cref = "IVolume"/>
    /// into the view.</summary>
    /// <param name="argument">The <see cref="AsyncOperation"/> required by the
    /// <see cref="AsyncOperationCallback"/>.</param>
    private void ApplyButtonClickCompletion(AsyncOperation argument) {
      try {
        SetVersioningAsyncOperation op = argument as SetVersioningAsyncOperation;
        // Controls may only be touched on the thread that owns them. BeginInvoke queues the typed
        // overload on the UI thread without blocking the caller.
        if (this.InvokeRequired) {
          this.BeginInvoke(new ApplyButtonClickDelegate(ApplyButtonClickCompletion), new object[] { op });
        } else {
          // Because op is typed as SetVersioningAsyncOperation, this call resolves to the typed
          // overload below rather than recursing into this one.
          ApplyButtonClickCompletion(op);
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Load the <see cref = "Versioning.Rule"/> from the specified <see cref = "IVolume"/>
    /// into the view.</summary>
    /// <param name="op">The <see cref="SetVersioningAsyncOperation"/> that completed the operation.</param>
    private void ApplyButtonClickCompletion(SetVersioningAsyncOperation op) {
      try {
        // On success the drive letter is reported and Apply is disabled. On failure Apply stays
        // enabled so the user can retry, and a message is shown only when one is supplied.
        if (op.Result == true) {
          if (m_publisher != null) {
            m_publisher.Publish(string.Format(s_resources.GetString("ChangeTrackingChanged"), m_ivolume.GetDriveLetter()), false);
          }
          m_applyButton.Enabled = false;
        } else if (op.ErrorMessage != null && m_publisher != null) {
          m_publisher.Publish(op.ErrorMessage, true);
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the CellValueChanged event.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void ViewCellValueChanged(object sender, DataGridViewCellEventArgs arguments) {
      Trace.TraceInformation("ViewCellValueChanged");
      try {
        if (m_publisher != null) {
          m_publisher.Publish("", false);
        }
        if (m_view.Columns[arguments.ColumnIndex].Name == "Rule") {
          // Rows.Count - 2 is the last real row, just above the new-row placeholder. Text typed
          // there with no type chosen defaults to Inclusion, so Apply will not skip it.
          if (arguments.RowIndex == m_view.Rows.Count - 2 && m_view.Rows[arguments.RowIndex].Cells[0].Value == null) {
            // Adjacent to the new row, user has entered a new value - set the rule
            // type to an Inclusion.
            m_view.Rows[arguments.RowIndex].Cells[0].Value = RuleType.Inclusion;
          }
        }
        // Any cell edit, including a type change, enables Apply. Whether anything really changed
        // is decided by the comparison at Apply.
        m_applyButton.Enabled = true;
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the RowsAdded event.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void RowsAdded(object sender, DataGridViewRowsAddedEventArgs arguments) {
      Trace.TraceInformation("RowsAdded");
      try {
        // Update adds rows too, which is why it disables Apply after loading.
        m_applyButton.Enabled = true;
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the RowRemoved event.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs arguments) {
      Trace.TraceInformation("RowsRemoved");
      try {
        m_applyButton.Enabled = true;
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the EditingControlShowing event.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs arguments) {
      Trace.TraceInformation("EditingControlShowing");
      try {
        // Switch a combo box editing control to the DropDown style.
        DataGridViewComboBoxEditingControl comboBox = arguments.Control as DataGridViewComboBoxEditingControl;
        // DropDown style allows the combo box text to be typed as well as picked from the list.
        if (comboBox != null && comboBox.DropDownStyle != ComboBoxStyle.DropDown) {
          comboBox.DropDownStyle = ComboBoxStyle.DropDown;
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the paint event of the button by invalidating the view.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void PaintButton(object sender, PaintEventArgs arguments) {
      try {
        m_view.Invalidate();
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Handle the click event of the button to import extensions.</summary>
    /// <param name = "sender">Required, but not used.</param>
    /// <param name = "arguments">Required, but not used.</param>
    private void ButtonClick(object sender, EventArgs arguments) {
      try {
        var form = new FileExtensionForm();
        // The dialog opens at the screen position of the parent's client area origin.
        var startLocation = PointToScreen(Parent.ClientRectangle.Location);
        form.StartPosition = FormStartPosition.Manual;
        form.Location = startLocation;
        // Closed other than by its Select button, the dialog gives no extensions.
        string extensions = form.ShowDialog() == DialogResult.OK ? form.Extension : null;
        // If it wasn't cancelled, insert the extensions as rows.
        if (extensions != null) {
          // The dialog result is comma separated, and each piece is taken as it is. For example,
          // "doc,txt" fills the current row with "doc" and adds a row for "txt".
          string[] extensionsArray = extensions.Split(',');
          bool first = true;
          foreach (string extension in extensionsArray) {
            if (first) {
              first = false;
              // Use the first value to set the current cell.
              DataGridViewTextBoxEditingControl textEditor = m_view.EditingControl as DataGridViewTextBoxEditingControl;
              if (textEditor != null) {
                // The first value is written into the active text editor, if there is one, so it
                // is committed through normal editing and validation.
                textEditor.Text = extension;
              }
              m_view.CurrentRow.Cells[0].Value = RuleType.Inclusion;
            } else {
              // Insert a new row.
              object[] values = new object[2];
              values[0] = RuleType.Inclusion;
              values[1] = extension;
              // Every extra value is inserted directly below the current row. Later pieces
              // therefore push earlier inserted ones down: "a,b,c" ends up ordered a, c, b.
              m_view.Rows.Insert(m_view.CurrentRow.Index + 1, values);
            }
          }
        }
      } catch (OutOfMemoryException) {
      } catch (Exception exception) {
        // Report this exception.
        ReportError(string.Format(s_resources.GetString("VersioningControlException"), exception.ToString()));
      }
    }

    /// <summary>Check if the specified value is already in the view.</summary>
    /// <param name = "rule">The rule that we are checking the view for.</param>
    /// <param name = "rowIndex">The row the rule is being validated in.</param>
    /// <returns><b>true</b> if the rule is in the view, otherwise <b>false</b>.</returns>
    private bool IsRuleInView(string rule, int rowIndex) {
      bool isFound = false;
      // The row being validated is excluded so a rule does not match itself. The loop stops at the
      // first match, and the comparison is an exact, case-sensitive string match.
      for (int rowCounter = 0; rowCounter < m_view.RowCount && !isFound; rowCounter++) {
        if (rowCounter != rowIndex && m_view.Rows[rowCounter].Cells[1].Value != null && rule == (string)m_view.Rows[rowCounter].Cells[1].Value) {
          isFound = true;
        }
      }
      return isFound;
    }

    /// <summary>Initialize the data view.</summary>
    private void InitializeComponent() {
      // Create the controls.
      m_panel = new TableLayoutPanel();
      m_lowerPanel = new TableLayoutPanel();
      m_versioningBox = new GroupBox();
      m_foiBox = new GroupBox();
      m_noVersionButton = new RadioButton();
      m_allChangesButton = new RadioButton();
      m_significantChangesButton = new RadioButton();
      m_applyButton = new Button();
      m_viewPanel = new Panel();
      m_view = new BotlDataGridView(new DataGridViewColumn[] { CreateComboBoxColumn(), new DataGridViewTextBoxColumn { Name = s_resources.GetString("Rule"),
      AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill } }, 1, m_publisher);
      m_parameterBox = new GroupBox();
      m_parameterPanel = new TableLayoutPanel();
      m_inactivityLabel = new Label();
      m_inactivityUnitLabel = new Label();
      m_inactivityBox = new TextBox();
      m_checkpointLabel = new Label();
      m_checkpointUnitLabel = new Label();
      m_checkpointBox = new TextBox();
      m_panel.SuspendLayout();
      SuspendLayout();
      // Set the panel.
      Controls.Add(m_panel);
      m_panel.Dock = DockStyle.Fill;
      m_panel.BackColor = SystemColors.ControlLightLight;
      m_panel.ColumnCount = 1;
      m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
      m_panel.RowCount = 2;
      m_panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
      m_panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
      m_panel.Name = "m_panel";
      // Set up the File of Interest Box.
      m_foiBox.Parent = m_panel;
      m_foiBox.Padding = new Padding(8);
      m_foiBox.Text = s_resources.GetString("FileOfInterest");
      m_foiBox.ForeColor = Color.Black;
      m_foiBox.Name = "m_foiBox";
      m_foiBox.Dock = DockStyle.Fill;
      m_foiBox.Controls.Add(m_viewPanel);
      // Set up the Lower Panel.
      m_lowerPanel.Parent = m_panel;
      m_lowerPanel.Name = "m_lowerPanel";
      m_lowerPanel.Dock = DockStyle.Fill;
      m_lowerPanel.Margin = new Padding(0, 0, 0, 0);
      m_lowerPanel.Padding = new Padding(0);
      m_lowerPanel.RowCount = 1;
      m_lowerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
      m_lowerPanel.ColumnCount = 3;
      m_lowerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 285));
      m_lowerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
      m_lowerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      m_lowerPanel.Controls.Add(m_versioningBox);
      m_lowerPanel.Controls.Add(m_parameterBox);
      m_lowerPanel.Controls.Add(m_applyButton, 2, 0);
      // Set the change tracking policy group box.
      m_versioningBox.Parent = m_lowerPanel;
      m_versioningBox.Text = s_resources.GetString("ChangeTrackingPolicy");
      m_versioningBox.ForeColor = Color.Black;
      m_versioningBox.Name = "m_versioningBox";
      m_versioningBox.Dock = DockStyle.Fill;
      m_versioningBox.Controls.Add(m_noVersionButton);
      m_versioningBox.Controls.Add(m_allChangesButton);
      m_versioningBox.Controls.Add(m_significantChangesButton);
      // Set the No Versioning button.
      m_noVersionButton.AutoSize = true;
      m_noVersionButton.Name = "m_noVersionButton";
      m_noVersionButton.Text = s_resources.GetString("NoVersionButton");
      m_noVersionButton.UseVisualStyleBackColor = true;
      m_noVersionButton.Anchor = AnchorStyles.Left;
      m_noVersionButton.Enabled = true;
      m_noVersionButton.Checked = false;
      m_noVersionButton.Appearance = Appearance.Normal;
      m_noVersionButton.Location = new Point(8, 26);
      // Set the All Changes button.
      m_allChangesButton.AutoSize = true;
      m_allChangesButton.Name = "m_allChangesButton";
      m_allChangesButton.Text = s_resources.GetString("AllChangesButton");
      m_allChangesButton.UseVisualStyleBackColor = true;
      m_allChangesButton.Anchor = AnchorStyles.Left;
      m_allChangesButton.Enabled = true;
      m_allChangesButton.Checked = false;
      m_allChangesButton.Location = new Point(8, 43);
      // Set the Significant Changes button.
      m_significantChangesButton.AutoSize = true;
      m_significantChangesButton.Name = "m_significantChangesButton";
      m_significantChangesButton.Text = s_resources.GetString("SignificantChangesButton");
      m_significantChangesButton.UseVisualStyleBackColor = true;
      m_significantChangesButton.Anchor = AnchorStyles.Left;
      m_significantChangesButton.Enabled = true;
      m_significantChangesButton.Checked = false;
      m_significantChangesButton.Location = new Point(8, 60);
      // Set the Apply button.
      m_applyButton.Size = new Size(70, 25);
      m_applyButton.Name = "m_applyButton";
      m_applyButton.Text = s_resources.GetString("Apply");
      m_applyButton.UseVisualStyleBackColor = true;
      m_applyButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      m_applyButton.Enabled = false;
      m_applyButton.Margin = new Padding(0, 0, 14, 12);
      // Set up the viewing panel.
      m_viewPanel.Margin = new Padding(3);
      m_viewPanel.Padding = new Padding(1, 1, 1, 1);
      m_viewPanel.Dock = DockStyle.Fill;
      m_viewPanel.Name = "m_viewPanel";
      m_viewPanel.AutoSize = true;
      m_viewPanel.BackColor = Color.FromArgb(160, 160, 160);
      m_viewPanel.Controls.Add(m_view);
      // Set up the data view.
      m_view.Margin = new Padding(0);
      m_view.Dock = DockStyle.Fill;
      m_view.Name = "m_view";
      m_view.Text = "Rules";
      m_view.AutoGenerateColumns = false;
      m_view.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
      m_view.BackColor = SystemColors.ControlLightLight;
      m_view.BackgroundColor = SystemColors.ControlLightLight;
      m_view.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
      m_view.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
      m_view.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
      m_view.BorderStyle = BorderStyle.None;
      m_view.AllowUserToOrderColumns = true;
      m_view.AllowUserToAddRows = true;
      m_view.AllowUserToResizeColumns = false;
      m_view.AllowUserToResizeRows = false;
      m_view.AllowUserToDeleteRows = true;
      m_view.RowHeadersVisible = true;
      m_view.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      m_view.Enabled = true;
      // Set up the parameter box
      m_parameterBox.Padding = new Padding(4);
      m_parameterBox.Text = s_resources.GetString("Parameters");
      m_parameterBox.ForeColor = Color.Black;
      m_parameterBox.Dock = DockStyle.Fill;
      m_parameterBox.Name = "m_parameterBox";
      m_parameterBox.Visible = false;
      // Set up the parameter setting panel.
      m_parameterPanel.Parent = m_parameterBox;
      m_parameterPanel.Dock = DockStyle.Fill;
      m_parameterPanel.Name = "m_parameterPanel";
      m_parameterPanel.ColumnCount = 3;
      m_parameterPanel.RowCount = 2;
      m_parameterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 123));
      m_parameterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
      m_parameterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
      m_parameterPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0F));
      m_parameterPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0F));
      m_parameterPanel.Controls.Add(m_inactivityLabel);
      m_parameterPanel.Controls.Add(m_inactivityBox);
      m_parameterPanel.Controls.Add(m_inactivityUnitLabel);
      m_parameterPanel.Controls.Add(m_checkpointLabel);
      m_parameterPanel.Controls.Add(m_checkpointBox);
      m_parameterPanel.Controls.Add(m_checkpointUnitLabel);
      // Set up the inactivity period label.
      m_inactivityLabel.Text = s_resources.GetString("InactivityPeriod");
      m_inactivityLabel.Name = "m_inactivityLabel";
      m_inactivityLabel.AutoSize = true;
      m_inactivityLabel.Margin = new Padding(3, 3, 0, 3);
      // Set up the inactivity period box.
      m_inactivityBox.Name = "m_inactivityLabel";
      m_inactivityBox.Size = new Size(30, 20);
      m_inactivityBox.Anchor = AnchorStyles.Left | AnchorStyles.Top;
      m_inactivityBox.Margin = new Padding(0, 0, 0, 0);
      m_inactivityBox.TextAlign = HorizontalAlignment.Right;
      m_inactivityBox.Text = Versioning.SignificantVersionsAlgorithm.DefaultInactivityPeriod;
      // Set up the inactivity period units label.
      m_inactivityUnitLabel.Text = s_resources.GetString("InactivityUnit");
      m_inactivityUnitLabel.Name = "m_inactivityUnitLabel";
      m_inactivityUnitLabel.ImageAlign = ContentAlignment.TopRight;
      // Set up the checkpoint label.
      m_checkpointLabel.Text = s_resources.GetString("CheckpointLabel");
      m_checkpointLabel.Name = "m_checkpointLabel";
      m_checkpointLabel.Margin = new Padding(3, 3, 0, 3);
      // Set up the checkpoint box
      m_checkpointBox.Name = "m_checkpointBox";
      m_checkpointBox.Size = new Size(30, 21);
      m_checkpointBox.Anchor = AnchorStyles.Left | AnchorStyles.Top;
      m_checkpointBox.Margin = new Padding(0, 0, 0, 0);
      m_checkpointBox.TextAlign = HorizontalAlignment.Right;
      m_checkpointBox.Text = Versioning.SignificantVersionsAlgorithm.DefaultCheckpointNumberOfChanges;
      // Set up the checkpoint units label.
      m_checkpointUnitLabel.Text = s_resources.GetString("CheckpointUnit");
      m_checkpointUnitLabel.Name = "m_checkpointUnitLabel";
      m_checkpointUnitLabel.ImageAlign = ContentAlignment.TopRight;
      // Finalize.
      m_panel.ResumeLayout();
      ResumeLayout();
    }

    /// <summary>Create a new combo box column used by the data grid view.</summary>
    private DataGridViewComboBoxColumn CreateComboBoxColumn() {
      DataGridViewComboBoxColumn column = new DataGridViewComboBoxColumn();
      // Binding the column to the enum values with ValueType RuleType makes each cell's Value a
      // RuleType. The casts in ApplyButtonClick rely on this.
      column.DataSource = Enum.GetValues(typeof(RuleType));
      column.ValueType = typeof(RuleType);
      column.Name = "Type";
      column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
      column.Width = 80;
      // With DisplayStyle Nothing, the drop-down arrow is shown only while the cell is being
      // edited.
      column.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
      return column;
    }

    /// <summary>Definition for the row types.</summary>
    private enum RuleType {
      /// <summary>Inclusion value.</summary>
      Inclusion = 0, // Make this explicit in case the position in the combo box changes.
      /// <summary>Exclusion value.</summary>
      Exclusion = 1, // Make this explicit in case the position in the combo box changes.
    }

    /// <summary>Report the specified <paramref name = "error"/>.</summary>
    /// <param name = "error">The error to report.</param>
    private void ReportError(string error) {
      Trace.TraceError(error);
      // Errors are written both to trace output and to the application event log under the product
      // name resource.
      EventLog.WriteEntry(s_resources.GetString("ProductName"), error, EventLogEntryType.Error);
    }

    /// <summary>The main layout panel.</summary>
    private TableLayoutPanel m_panel;
    /// <summary>The lower layout panel.</summary>
    private TableLayoutPanel m_lowerPanel;
    /// <summary>The change tracking policy group box.</summary>
    private GroupBox m_versioningBox;
    /// <summary>The files of interest group box.</summary>
    private GroupBox m_foiBox;
    /// <summary>The No Versioning button.</summary>
    private RadioButton m_noVersionButton;
    /// <summary>The All Changes button.</summary>
    private RadioButton m_allChangesButton;
    /// <summary>The Significant Changes button.</summary>
    private RadioButton m_significantChangesButton;
    /// <summary>The panel holding the data view.</summary>
    private Panel m_viewPanel;
    /// <summary>The data view holding the rules.</summary>
    private BotlDataGridView m_view;
    /// <summary>The Apply button.</summary>
    private Button m_applyButton;
    /// <summary>The parameter group box.</summary>
    private GroupBox m_parameterBox;
    /// <summary>The parameter layout panel.</summary>
    private TableLayoutPanel m_parameterPanel;
    /// <summary>The inactivity period label.</summary>
    private Label m_inactivityLabel;
    /// <summary>The inactivity period units label.</summary>
    private Label m_inactivityUnitLabel;
    /// <summary>The inactivity period text box.</summary>
    private TextBox m_inactivityBox;
    /// <summary>The checkpoint label.</summary>
    private Label m_checkpointLabel;
    /// <summary>The checkpoint units label.</summary>
    private Label m_checkpointUnitLabel;
    /// <summary>The checkpoint text box.</summary>
    private TextBox m_checkpointBox;
    /// <summary>The current rule set.</summary>
    private Versioning.RuleSet m_ruleSet;
    /// <summary>The volume corresponding to this control.</summary>
    private IVolume m_ivolume;
    /// <summary>The publisher used for responses.</summary>
    private MessagePublisher m_publisher;
    /// <summary>The index of the row waiting to be removed, or -1.</summary>
    private int m_invalidRow = -1;

    /// <summary>Load the resources.</summary>
    private static System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));
  }
}
