/*
 * A plain holder with only public fields and no logic, so whatever code fills it and reads it from
 * several threads must keep the counters and flags consistent on its own.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows.Controls;
using DataTransfer;

namespace FileToSQLServer
{
  //What one transfer works with: the inputs copied at Play, its counters and the window's controls
  public class Session
  {
    public DbTools thisDBTools;
    public string DBName;
    public string m_sFilePath;
    public string m_sSchemaTableName;
    public bool m_bRecreateTableIfExists;
    public string m_sTableColumnWidth;
    public string m_sMaxSimultaneousConnections;

    /// <summary>
    /// Plain ints, so threads that change them concurrently need Interlocked or a lock for the
    /// totals to stay exact.
    /// </summary>
    public int m_NoOfThreadsNotYetCompleted;
    public int m_NoOfRecordsAdded;
    public int m_NoTotalRecordsToBeAdded;
    /// <summary>
    /// volatile, so a write from one thread is seen by loops that read the flag on other threads
    /// without taking a lock.
    /// </summary>
    public volatile bool m_abort;
    public string m_sThreadError;
    /// <summary>
    /// Starts unsignalled; each Set releases one waiting thread, and the event then resets itself.
    /// </summary>
    public AutoResetEvent eventHandler = new AutoResetEvent(false);
    public BackgroundWorker ProgressBarUpdaterWorker;

    public ProgressBar thisProgBar;
    public Label lblDataTransferStatus;
    public Label lblDataTransferResult;
    public Label lblQueryStatusResult;
    public TextBox txtQueryResult;
    public Grid thisPlayStopGrid;
    public Grid thisTransferGrid;
    public Grid thisQueryGrid;
    public PlayButton thisPlayBtn;
    public Button thisStopBtn;
    public ErrorCrossButton thisCMB12;
    public CheckMarkButton thisCMB13;
    public ErrorCrossButton thisCMB14;
    public CheckMarkButton thisCMB15;
  }
}
