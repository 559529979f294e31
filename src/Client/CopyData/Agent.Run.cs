/*
 * Copies the records of one database file member to another, connecting to both databases first.
 * It creates the destination library or file when needed and checks the format level of an
 * existing target. It can clear existing target records and can copy only a range of records read
 * by arrival order. RunImpl drives every step, and LogProgress turns message IDs into resource
 * strings raised through LogMessageEvent. The m_src* and m_tgt* fields are set during a run and
 * always released by Disconnect in the finally block, so each run opens new connections.
 */
using System;
using System.Collections.Generic;
using System.Text;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Client.CopyData
{
  public partial class Agent
  {
    public void Run(SourceProfile source, SourceProfile destination)
    {
        RunImpl(source, destination);
    }

    /// <summary>
    /// The log profile is ignored; the call behaves exactly like Run(source, destination).
    /// </summary>
    [Obsolete("'log' parameter not used: please use a different Run() overload")]
    public void Run(SourceProfile source, SourceProfile destination, SourceProfile log)
    {
        RunImpl(source, destination);
    }

    /// <summary>
    /// Null profiles make Connect fall back to the database names in m_parms.
    /// </summary>
    public void RunImpl(SourceProfile source, SourceProfile destination)
    {
      DateTime startTime = DateTime.Now;
      try {
        Connect(source, destination);

        LogProgress("9021");
        bool isPhysicalFile = false;
        long recsCopied = 0;

        // If copy member is physical file - Create it from the file member.
        if (m_parms.sourceDatabaseName == null)
          LogProgress("9027");
        else
        {
          // default(AccessMode) is the zero value, so ORing it into the modes below adds nothing
          // unless arrival access is set.
          AccessMode arrivalModeFlag = default(AccessMode);
          if (m_parms.accessByArrival)
            arrivalModeFlag = AccessMode.Arrival;

          isPhysicalFile = IsPhysicalFile(m_srcCx, m_parms.filename);
          m_srcFile = new DataGateFile(m_srcCx, m_parms.filename, AccessMode.Read | arrivalModeFlag);
          // "*FIRST" is matched ignoring case and opens the file through the overload that takes
          // no member name.
          if (string.Equals(m_parms.sourceMemberName, "*FIRST", StringComparison.OrdinalIgnoreCase)) {
            m_srcFile.Open(false);
          }
          else {
            m_srcFile.Open(false, m_parms.sourceMemberName);
          }
          
          LogProgress("9003", m_parms.sourceDatabaseName, m_parms.libFile, m_parms.nameFile);

          m_tgtFile = new DataGateFile(m_tgtCx, m_parms.DestFileName, AccessMode.RWCD | arrivalModeFlag | AccessMode.RWCDCache);

          // When source and target are the same file, nothing is created or copied; a physical
          // source then reports 9020 with zero records.
          if (m_srcFile.IsSameAs(m_tgtFile)) {
            LogProgress("9014");
          }
          else {
            // A failed open for write is taken to mean the target member is not usable, so the
            // library and file are created from the source.
            var IsFileInvalid = m_tgtFile.TryOpenForWrite(string.Equals(m_parms.destinationMemberName, "*SAME", StringComparison.OrdinalIgnoreCase)
                                                          ? m_parms.sourceMemberName : m_parms.destinationMemberName) != dgErrorNumber.dgEOK;
            if (IsFileInvalid) {
              // Since file was not initially OK:
              // Destination Library doesn't exist, so we create it.
              if (!DataAccess.LibraryExists(m_tgtCx, m_parms.destLibFile)) {
                LogProgress("9006", m_parms.targetDatabaseName, m_parms.destLibFile);

                if (!m_parms.createLibrary) {
                  LogProgress("9007", m_parms.targetDatabaseName, m_parms.destLibFile);
                  // Early returns still run the finally block, which logs the elapsed time and
                  // disconnects.
                  return;
                }

                string message;
                if (!DataAccess.CreateLibrary(m_tgtCx, m_parms.destLibFile, out message)) {
                  LogProgress("9008", m_parms.targetDatabaseName, m_parms.destLibFile, message);
                  return;
                }
              }

              // We need to create it from source.
              string message2;
              if (!DataAccess.CloneFile(m_srcFile, m_tgtCx, m_parms.DestFileName, m_parms.destinationMemberName, out message2)) {
                LogProgress("9010", m_parms.targetDatabaseName, m_parms.destLibFile, m_parms.destNameFile, message2);
                return;
              }

              // The cloned file is opened through a new DataGateFile. "*SAME" reuses the source
              // member name.
              if (isPhysicalFile && m_parms.copyData) {
                // File has been created.
                // Open it for write.
                m_tgtFile = new DataGateFile(m_tgtCx, m_parms.DestFileName, AccessMode.RWCD | arrivalModeFlag | AccessMode.RWCDCache);
                if (string.Equals(m_parms.destinationMemberName, "*FIRST", StringComparison.OrdinalIgnoreCase))
                  m_tgtFile.Open(true);
                else if (string.Equals(m_parms.destinationMemberName, "*SAME", StringComparison.OrdinalIgnoreCase))
                  m_tgtFile.Open(true, m_parms.sourceMemberName);
                else
                  m_tgtFile.Open(true, m_parms.destinationMemberName);
                LogProgress("9004", m_parms.targetDatabaseName, m_parms.destLibFile, m_parms.destNameFile);
              }
            }
            else {
              // The format level check applies only to a target that already opened, never to a
              // freshly cloned one.
              if (m_parms.doLevelCheck && (!m_srcFile.FormatLevel.Equals(m_tgtFile.FormatLevel))) {
                throw new InvalidOperationException(DataAgentMessages.Agent_LevelCheckFail);
              }

              if (isPhysicalFile) {
                LogProgress("9005", m_parms.targetDatabaseName, m_parms.libFile, m_parms.nameFile);
                if (m_parms.replaceFileIfExist) {
                  string deleteMessage;
                  m_tgtFile.TryDeleteAllRecords(out deleteMessage);
                  // A non-null message means the delete failed, and the run stops without copying.
                  if (deleteMessage != null) {
                    LogProgress("9023", m_parms.targetDatabaseName, m_parms.libFile, m_parms.nameFile, deleteMessage);
                    return;
                  }
                  LogProgress("9012", m_parms.targetDatabaseName, m_parms.libFile, m_parms.nameFile);
                }
              }
            }

            if (isPhysicalFile && m_parms.copyData) {
              // Query what the existing situation is.
              // If not a new member, initialize it by deleting all its
              // existing records.
              if (m_tgtFile.RecordCount() > 0) {
                if (!m_parms.replaceFileIfExist) {
                  LogProgress("9011", m_parms.targetDatabaseName, m_parms.libFile, m_parms.nameFile);
                }
                else {
                  string Message;
                  m_tgtFile.TryDeleteAllRecords(out Message);
                  if (Message != null) {
                    LogProgress("9023", m_parms.targetDatabaseName, m_parms.libFile, m_parms.nameFile, Message);
                    return;
                  }
                  else LogProgress("9012", m_parms.targetDatabaseName, m_parms.libFile, m_parms.nameFile);
                }
              }

              // At this point, source and target file/member exist.
              // And target has records deleted.
              // The only thing left is to copy the data.

              long recCount = m_srcFile.RecordCount();
              LogProgress("9013", recCount, m_tgtFile.RecordFormat);

              // The field map from GenerateProgram, built from the mapByIndex and droppedFieldsOK
              // settings, is passed to every CopyRow call.
              var commonFieldsMapDictionary = GetCommonFields(m_tgtFile, m_srcFile);
              try {
                // The count is read once before the loop. recsCopied is advanced by the loop's
                // iterator, so it also counts skipped records.
                for (long i = 0; i < recCount; i++, recsCopied++) {
                  // Each record is read before the range check so that the read position follows
                  // i, even for records that are skipped.
                  m_srcFile.ReadNext(false);
                  if (m_parms.accessByArrival) {
                    // Don't copy beginning records, don't copy the rest.
                    if (m_parms.accessByArrivalStart != -1 && m_parms.accessByArrivalStart > i)
                      continue;
                    // With start 2 and stop 4, i 0 and 1 are skipped, 2 to 4 are copied, and i 5
                    // breaks. recsCopied is then 5, and subtracting start below gives 3.
                    if (m_parms.accessByArrivalStop != -1 && m_parms.accessByArrivalStop < i)
                      break;
                  }

                  // A row is prepared, filled from the current source record, then added, in that
                  // order for each record.
                  m_tgtFile.PrepareRow();
                  m_tgtFile.CopyRow(m_srcFile, commonFieldsMapDictionary);
                  m_tgtFile.AddRecord();
                }
              }
              catch (Exception ex) {
                // The source RRN identifies the record being handled when the failure occurred.
                throw new ApplicationException(string.Format(DataAgentMessages.Culture, DataAgentMessages.Agent_CopyFailed, m_srcFile.RRN), ex);
              }

              if (m_parms.accessByArrival && m_parms.accessByArrivalStart != -1)
                recsCopied -= m_parms.accessByArrivalStart;
            }
          }
        }

        if (isPhysicalFile)
          LogProgress("9020", recsCopied);
        else
          LogProgress("9025");
      }
      catch (Exception ex) {
        // Every exception in the inner chain is logged separately, then the original is rethrown
        // with its stack intact.
        for (Exception lex = ex; lex != null; lex = lex.InnerException)
          LogProgress("9026", lex);
        throw;
      }
      finally {
        // Runs on success, early return and failure alike.
        LogProgress("9022", ComputeElapsedTime(ref startTime));
        Disconnect();
      }
    }
    private Dictionary<int, int> GetCommonFields(DataGateFile dataGateFile1, DataGateFile dataGateFile2)
    {
      return dataGateFile1.GenerateProgram(dataGateFile2, m_parms.mapByIndex, m_parms.droppedFieldsOK, true);
    }

    private static bool IsPhysicalFile(AdgConnection adgConnection, string filepPath)
    {
      // The as cast gives null for objects that are not IFileObject, which counts as not physical.
      IFileObject fileObject = AdgFactory.NewFile(adgConnection, filepPath) as IFileObject;
      return fileObject != null && fileObject.AdgSubType == AdgSubTypes.Physical;
    }

    /// <summary>
    /// Zero parts are left out, and milliseconds are always appended; 1 hour, 0 minutes, 5 seconds
    /// and 30 ms gives "1 hours 5 sec. 30 msec.". The ref start is only read.
    /// </summary>
    private static string ComputeElapsedTime(ref DateTime start)
    {
      TimeSpan TS = DateTime.Now - start;
      StringBuilder sb = new StringBuilder();
      if (TS.Days > 0)
        sb.Append((string.Format("{0} days ", TS.Days)));
      if (TS.Hours > 0)
        sb.Append((string.Format("{0} hours ", TS.Hours)));
      if (TS.Minutes > 0)
        sb.Append((string.Format("{0} min. ", TS.Minutes)));
      if (TS.Seconds > 0)
        sb.Append((string.Format("{0} sec. ", TS.Seconds)));
      sb.Append((string.Format("{0} msec.", TS.Milliseconds)));
      return sb.ToString();
    }

    private void LogProgress(string msgID, params object[] args)
    {
      // With no subscriber, no resource lookup or formatting is done.
      if (LogMessageEvent == null) return;
      if (args == null) args = new object[0];
      // Resource keys are the message ID with a leading underscore.
      string s = DataAgentMessages.ResourceManager.GetString("_" + msgID, DataAgentMessages.Culture);
      string s2 = string.Format(DataAgentMessages.Culture, s, args);

      LogMessageEvent(this, new LogMessageEventArgs(s2));
    }

    void Connect(SourceProfile sourceDb, SourceProfile targetDb) {
      // A connection that already exists is kept. Otherwise the profile is used, and a null
      // profile falls back to the parms database name.
      if (m_srcCx == null) m_srcCx = Connect(sourceDb) ?? Connect(m_parms.sourceDatabaseName);
      if (m_tgtCx == null) m_tgtCx = Connect(targetDb) ?? Connect(m_parms.targetDatabaseName);
    }

    static AdgConnection Connect(string databaseName) {
      // A missing profile and a missing name together end in AgentException.
      if (databaseName == null) throw new AgentException(DataAgentMessages.Agent_NullDatabaseName);
      var sp = DatabaseName.ToSourceProfile(databaseName);
      // The converted profile is disposed once the connection has been opened.
      using (sp) return Connect(sp);
    }

    static AdgConnection Connect(SourceProfile sp) {
      if (sp == null) return null;

      AdgConnection cx = new AdgConnection(sp);
      try { cx.Open(); }
      catch { cx.Dispose(); throw; }
      return cx;
    }

    /// <summary>
    /// Files are closed before their connections, and each field is nulled so a later run or
    /// Dispose does not close it twice.
    /// </summary>
    void Disconnect() {
      if (m_srcFile != null) m_srcFile.Close();
      m_srcFile = null;
      if (m_tgtFile != null) m_tgtFile.Close();
      m_tgtFile = null;

      if (m_srcCx != null) m_srcCx.Close();
      m_srcCx = null;
      if (m_tgtCx != null) m_tgtCx.Close();
      m_tgtCx = null;
    }
  }
}
