/*
 * Copies a comma-separated file into a new SQL Server table from a WPF window. The Play click
 * copies the form's options and a connection string into the shared Session, swaps Play for a Stop
 * button and starts DataTransferWorker_DoWork on a background worker. That worker drops or checks
 * the target table, reads the file, creates a table of varchar columns, splits the rows among
 * several threads and waits for the last of them to signal. Each thread inserts its rows over its
 * own connection through LogToDatabase, while a second background worker polls the shared counters
 * to move the progress bar. Controls are touched from other threads only through
 * Dispatcher.Invoke, and Stop only sets the session's abort flag, which the threads and the poller
 * check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Microsoft.VisualBasic.FileIO;
using System.ComponentModel;
using System.Threading;
using DataTransfer;
using System.Data.SqlClient;
using System.Timers;
using Microsoft.VisualBasic;
using System.Windows.Controls.Primitives;



namespace FileToSQLServer
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Holds the options, controls, counters and wait handle shared by the UI thread, the
    /// background workers and the insert threads.
    /// </summary>
    public Session ExecutingSession = new Session();
    private bool IsExecuting { get; set; }
    /// <summary>
    /// Resource dictionaries loaded from the application's XAML files; their styles are looked up
    /// by key when the Play, check-mark and error-cross buttons are rebuilt.
    /// </summary>
    private ResourceDictionary PlayTab = new ResourceDictionary() { Source = new Uri("/FileToSQLServer;component/PlayButton.xaml", UriKind.Relative) };
    private ResourceDictionary CheckMarkTab = new ResourceDictionary() { Source = new Uri("/FileToSQLServer;component/CheckMarkButton.xaml", UriKind.Relative) };
    private ResourceDictionary ErrorCrossTab = new ResourceDictionary() { Source = new Uri("/FileToSQLServer;component/ErrorCrossButton.xaml", UriKind.Relative) };

    //The worker threads read the options only from the session, never from the controls
    private bool GetOptionForRecreateTableIfExistsFromExecutingSession => this.ExecutingSession.m_bRecreateTableIfExists;
    private string GetOptionForSchemaTableNameFromExecutingSession => this.ExecutingSession.m_sSchemaTableName;
    private string GetOptionForTableColumnWidthFromExecutingSession => this.ExecutingSession.m_sTableColumnWidth;
    /// <summary>
    /// int.Parse throws FormatException on text that is not a whole number; the worker first reads
    /// this after creating the table, and the exception lands in its catch and message box.
    /// </summary>
    private int GetOptionForMaxSimultaneousConnectionsFromExecutingSession => int.Parse(this.ExecutingSession.m_sMaxSimultaneousConnections);

    /// <summary>
    /// Passes the named controls to the session so that worker code can reach them through it.
    /// </summary>
    public MainWindow()
    {
      InitializeComponent();
      this.playBtn.Style = this.PlayTab["PlayButton"] as Style;
      this.ExecutingSession.thisPlayBtn = this.playBtn;
      this.ExecutingSession.thisProgBar = this.progBar;
      this.ExecutingSession.lblDataTransferStatus = this.lblDataTransferStatus;
      this.ExecutingSession.lblDataTransferResult = this.lblDataTransferResult;
      this.ExecutingSession.lblQueryStatusResult = this.lblQueryStatusResult;
      this.ExecutingSession.txtQueryResult = this.txtQueryResult;
      this.ExecutingSession.thisPlayStopGrid = this.playStopGrid;
      this.ExecutingSession.thisTransferGrid = this.transferGrid;
      this.ExecutingSession.thisQueryGrid = this.queryGrid;
    }

    private void thisPlayBtn_Click(object sender, RoutedEventArgs e)
    {
      // Snapshot of the form taken on the UI thread; later edits to the controls don't change a
      // run already started.
      this.ExecutingSession.m_sFilePath = this.txtFilePath.Text;
      this.ExecutingSession.m_sSchemaTableName = this.txtSchemaTableName.Text;
      this.ExecutingSession.m_bRecreateTableIfExists = this.chkRecreateTableIfExists.IsChecked == true;
      this.ExecutingSession.m_sTableColumnWidth = this.txtTableColumnWidth.Text;
      this.ExecutingSession.m_sMaxSimultaneousConnections = this.txtMaxSimultaneousConnections.Text;

      SqlConnectionStringBuilder thisCnStrBuilder = new SqlConnectionStringBuilder();
      thisCnStrBuilder.DataSource = this.txtServer.Text;
      thisCnStrBuilder.InitialCatalog = this.txtDatabase.Text;
      // An empty user name selects Windows authentication; otherwise the user and password are
      // sent as SQL credentials.
      thisCnStrBuilder.IntegratedSecurity = this.txtUser.Text == "";
      thisCnStrBuilder.UserID = this.txtUser.Text;
      thisCnStrBuilder.Password = this.txtPassword.Password;
      this.ExecutingSession.DBName = this.txtDatabase.Text;
      // A new DbTools per run; it carries the drop, existence check and CREATE, while each insert
      // thread opens its own connection from ConnectionStr.
      this.ExecutingSession.thisDBTools = new DbTools();
      this.ExecutingSession.thisDBTools.ConnectionStr = thisCnStrBuilder.ConnectionString;

      //Swap Play for Stop; DataTransferWorker_DoWork swaps them back at its end
      this.ExecutingSession.thisStopBtn = new Button();
      this.ExecutingSession.thisStopBtn.Content = "Stop";
      this.ExecutingSession.thisStopBtn.Width = 45;
      this.ExecutingSession.thisStopBtn.Height = 45;
      this.ExecutingSession.thisStopBtn.Click += new RoutedEventHandler(this.thisStopBtn_Click);
      // The Stop button takes the Play button's grid cell, row 0, column 1.
      Grid.SetRow(this.ExecutingSession.thisStopBtn, 0);
      Grid.SetColumn(this.ExecutingSession.thisStopBtn, 1);
      this.ExecutingSession.thisPlayStopGrid.Children.Remove(this.ExecutingSession.thisPlayBtn);
      this.ExecutingSession.thisPlayStopGrid.Children.Add(this.ExecutingSession.thisStopBtn);
      this.ExecutingSession.lblDataTransferStatus.Visibility = System.Windows.Visibility.Visible;

      // Runs the transfer off the UI thread so the window stays responsive; no completion handler
      // is attached, so all cleanup happens in DoWork's finally.
      BackgroundWorker dataTransferWorker = new BackgroundWorker();
      dataTransferWorker.DoWork += DataTransferWorker_DoWork;
      dataTransferWorker.RunWorkerAsync();
    }

    private void thisStopBtn_Click(object sender, RoutedEventArgs e)
    {
      // Only raises the flag: insert threads check it before each row and the progress poller
      // stops on it; rows already sent stay in the table.
      this.ExecutingSession.m_abort = true;
    }

    //The file's first record gives the column headers, the others the rows
    private Tuple<string[], List<string[]>> DataTransferWorker_GetFileData()
    {
      // Quoted fields may contain commas, and the whole file is held in memory as string arrays.
      // For an empty file ReadFields returns null for the headers, and the foreach over them in
      // DataTransferWorker_DoWork throws into its catch.
      using (TextFieldParser parser = new TextFieldParser(this.ExecutingSession.m_sFilePath))
      {
        parser.SetDelimiters(",");
        parser.HasFieldsEnclosedInQuotes = true;
        string[] columnHeaders = parser.ReadFields();
        List<string[]> rows = new List<string[]>();
        while (!parser.EndOfData)
        {
          rows.Add(parser.ReadFields());
        }
        return Tuple.Create(columnHeaders, rows);
      }
    }

    /// <summary>
    /// Runs on the background worker. The order matters: connect, drop or check the table, read the
    /// file, create the table, deal rows to threads, start the poller and threads, then wait for
    /// the last thread before reporting. The finally restores the Play button and closes the
    /// connection if open, on success, abort or failure.
    /// </summary>
    private void DataTransferWorker_DoWork(object sender, DoWorkEventArgs e)
    {

      try
      {
        IsExecuting = true;
        ExecutingSession.thisDBTools.Connect();

        //Invoke this task inside a try catch. Then if the table exists amd the user has selected to delete and create a new one then drop the table
        string[] objectParts;
        // With recreate selected, an existing table of that name is dropped so the CREATE below
        // can succeed.
        if (this.GetOptionForRecreateTableIfExistsFromExecutingSession)
        {
          // The name must be schema.table: objectParts[0] is the schema and [1] the table, each
          // with single quotes doubled for the string literal. A name with no dot makes
          // objectParts[1] throw IndexOutOfRangeException, which ends in the message box.
          objectParts = (this.GetOptionForSchemaTableNameFromExecutingSession).Split('.');
          ExecutingSession.thisDBTools.RunQuery(@" Use " + ExecutingSession.DBName + @";
          if Exists(SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = '" + objectParts[0].Replace("'", "''")
          + @"' AND  TABLE_NAME = '" + objectParts[1].Replace("'", "''") + @"')
          Begin
            Drop table " + this.GetOptionForSchemaTableNameFromExecutingSession + @";
          End
          ", 4000);
        }
        else
        {
          //Finding out if the table exists
          objectParts = (this.GetOptionForSchemaTableNameFromExecutingSession).Split('.');
          ExecutingSession.thisDBTools.RunQuery(@" Use " + ExecutingSession.DBName + @";
          SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = '" + objectParts[0].Replace("'", "''")
          + @"' AND  TABLE_NAME = '" + objectParts[1].Replace("'", "''") + @"'
          ", 4000);
          // Any row in the first result table means INFORMATION_SCHEMA lists the table, so the run
          // stops before the file is read.
          if (ExecutingSession.thisDBTools.m_objResultSet.Tables[0].Rows.Count > 0)
          {
            throw new Exception("The table " + this.GetOptionForSchemaTableNameFromExecutingSession + " already exists and cannot be created without dropping it. Please drop table or choose option to recreate if it already exists");
          }
        }

        //Get the data with all the column information
        Tuple<string[], List<string[]>> topReadData = DataTransferWorker_GetFileData();
        string[] columnHeaders = topReadData.Item1;
        List<string[]> rows = topReadData.Item2;

        //Formating the values to insert to a Database table
        Random rndm = new Random();
        // Next(1, 10000) gives 1 to 9999, used to name the identity column and primary key; 42
        // with dbo.Sales gives recordId_session_42 and PK_dboSales_42.
        int randomNum = rndm.Next(1, 10000);
        string m_sCreateStr = @"
        [recordId_session_" + randomNum + @"] [int] IDENTITY(1,1) NOT NULL,";
        // Insert template for string.Format: each header adds a column to the list and a quoted
        // placeholder '{n}' to the values, so LogToDatabase fills in one row per call.
        string m_sInsertStr = " Use " + ExecutingSession.DBName + @";
        insert into " + this.GetOptionForSchemaTableNameFromExecutingSession + "(";
        string selectStr = "Use " + ExecutingSession.DBName + ";";
        selectStr += "\nselect ";
        string m_sValStr = "";
        int m_nCount = 0;

        // For headers a and b this builds columns [a] and [b] as varchar(width), the template
        // insert into T([a],[b]) VALUES ('{0}','{1}') once trimmed, and select [a],[b] from T.
        foreach (string sItem in columnHeaders)
        {
          string quotedItem = QuoteColumnName(sItem);
          // The width text goes into varchar(...) as typed, so it alone sets the column size.
          m_sCreateStr = m_sCreateStr + @"
          " + quotedItem + @" varchar(" + this.GetOptionForTableColumnWidthFromExecutingSession + @"),";
          // Braces in a column name are doubled so string.Format prints them literally instead of
          // reading them as placeholders.
          m_sInsertStr = m_sInsertStr + @"
          " + quotedItem.Replace("{", "{{").Replace("}", "}}") + @",";
          m_sValStr = m_sValStr + @"
          '{" + m_nCount + @"}',";
          ++m_nCount;
          selectStr = selectStr + "\n" + quotedItem + ",";
        }

        //Removing the last unwanted chracter from the string built as it contains "..,)" at the end
        m_sInsertStr = m_sInsertStr.TrimEnd(',');
        m_sValStr = m_sValStr.TrimEnd(',');
        m_sInsertStr = m_sInsertStr + ") VALUES (" + m_sValStr + ")";
        selectStr = selectStr.TrimEnd(',');
        // This query is shown to the user after a successful run; with(nolock) reads without
        // taking shared locks.
        selectStr = selectStr + "\nfrom " + this.GetOptionForSchemaTableNameFromExecutingSession + " with(nolock)";


        //Explicit Primary key for the table based on the unique identifier built for the session
        m_sCreateStr = m_sCreateStr + @"
        CONSTRAINT [PK_" + this.GetOptionForSchemaTableNameFromExecutingSession.Replace(".", "") + "_"
        + randomNum + @"] PRIMARY KEY CLUSTERED
        (
          [recordId_session_" + randomNum + @"] ASC
        ) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
        ) ON [PRIMARY]";

        //Create The Target Table For Sink
        ExecutingSession.thisDBTools.RunQuery(" Use " + ExecutingSession.DBName + @";
        Create Table " + this.GetOptionForSchemaTableNameFromExecutingSession
        + @"(
        " + m_sCreateStr, 4000);

        //Multithreading the data transfer
        List<string[]>[] thmultiDimListArr = null;
        // Thread count, and so the number of insert connections open at once.
        int m_nThreadCntAux = this.GetOptionForMaxSimultaneousConnectionsFromExecutingSession;
        int nPerThread;
        int nMod;
        // Counters reset before any thread starts: each thread decrements the pending count when
        // it ends and the last one sets the session's event.
        ExecutingSession.m_NoOfThreadsNotYetCompleted = m_nThreadCntAux;
        ExecutingSession.m_NoOfRecordsAdded = 0;
        ExecutingSession.m_sThreadError = null;
        ExecutingSession.m_NoTotalRecordsToBeAdded = rows.Count;
        // Worked numbers: 10 rows and 3 threads give nPerThread 3 and nMod 1, so DealRecords hands
        // out 4, 3 and 3 rows.
        nPerThread = (int)Math.Floor((float)rows.Count / m_nThreadCntAux);
        nMod = (int)((float)rows.Count % m_nThreadCntAux);


        //Deal the records and appropriate for each thread
        thmultiDimListArr = this.DealRecords(rows.ToArray(), nPerThread, nMod, m_nThreadCntAux);

        // Controls belong to the UI thread, so each change is marshalled with Dispatcher.Invoke,
        // which waits until the UI thread has run it.
        ExecutingSession.thisProgBar.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          ExecutingSession.thisProgBar.IsIndeterminate = false;
          ExecutingSession.thisProgBar.Visibility = System.Windows.Visibility.Visible;
          ExecutingSession.thisProgBar.Value = 0;
        }));

        ExecutingSession.lblDataTransferStatus.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          ExecutingSession.lblDataTransferStatus.Content = "Transferring: 0 - " + ExecutingSession.m_NoTotalRecordsToBeAdded.ToString();

        }));


        //Start the prgoress bar thread
        ExecutingSession.ProgressBarUpdaterWorker = new BackgroundWorker();
        // The poller ends when the pending thread count reaches zero or on abort.
        ExecutingSession.ProgressBarUpdaterWorker.DoWork += ProgressBarUpdaterWorker_DoWork;
        ExecutingSession.ProgressBarUpdaterWorker.RunWorkerAsync();

        // Run the table insert method			
        for (int i = 0; i < m_nThreadCntAux; i++)
        {
          // Each thread gets its own slice, the connection string and the shared insert template;
          // slices don't overlap, so no row is given to two threads.
          Thread thrd = new Thread(new ParameterizedThreadStart(Thread_Process));

          object[] obj;
          if (i <= thmultiDimListArr.Length - 1)
          {
            obj = new object[] { thmultiDimListArr[i], ExecutingSession.thisDBTools.ConnectionStr, m_sInsertStr };

            thrd.Start(obj);
          }
          else
          {
            thrd.Start(null);
          }



        }


        // Blocks until the last insert thread calls Set. An error recorded by any thread, even for
        // a single row, turns the run into a failure here while the other rows stay in the table.
        ExecutingSession.eventHandler.WaitOne();
        if (ExecutingSession.m_sThreadError != null)
        {
          throw new Exception(ExecutingSession.m_sThreadError);
        }

        // An unaborted run shows check marks and the select query; an aborted one shows error
        // crosses and clears the query.
        if (!ExecutingSession.m_abort)
        {

          //Transfer Result
          ExecutingSession.lblDataTransferResult.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.lblDataTransferResult.Content = "Data Transferred";

          }));

          //Query Result Label
          ExecutingSession.lblQueryStatusResult.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.lblQueryStatusResult.Content = "Generated";

          }));

          //Query Text Box
          ExecutingSession.txtQueryResult.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.txtQueryResult.Text = selectStr;

          }));



          // Each grid shows either a check mark or an error cross: the null test skips rebuilding
          // an icon a previous run already shows, and the opposite icon is removed and its
          // reference cleared so the other branch can rebuild it later.
          if (ExecutingSession.thisCMB15 == null)
          {
            ExecutingSession.thisQueryGrid.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
              ExecutingSession.thisQueryGrid.Children.Remove(ExecutingSession.thisCMB14);

              Style thisCMBtnStyle = this.CheckMarkTab["CheckMarkButton"] as Style;
              ExecutingSession.thisCMB15 = new CheckMarkButton();
              ExecutingSession.thisCMB15.HorizontalAlignment = HorizontalAlignment.Left;
              ExecutingSession.thisCMB15.VerticalAlignment = System.Windows.VerticalAlignment.Center;
              ExecutingSession.thisCMB15.Style = thisCMBtnStyle;
              ExecutingSession.thisCMB15.Width = 15;
              ExecutingSession.thisCMB15.Height = 15;
              ExecutingSession.thisCMB15.IsEnabled = true;
              ExecutingSession.thisCMB15.Name = "checkMbCon";

              Grid.SetRow(ExecutingSession.thisCMB15, 0);
              Grid.SetColumn(ExecutingSession.thisCMB15, 2);
              ExecutingSession.thisQueryGrid.Children.Add(ExecutingSession.thisCMB15);

              ExecutingSession.thisCMB14 = null;

            }));
          }

          // Same swap for the transfer grid, placed in row 1, column 2.
          if (ExecutingSession.thisCMB13 == null)
          {
            ExecutingSession.thisTransferGrid.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
              ExecutingSession.thisTransferGrid.Children.Remove(ExecutingSession.thisCMB12);

              Style thisCMBtnStyle = this.CheckMarkTab["CheckMarkButton"] as Style;
              ExecutingSession.thisCMB13 = new CheckMarkButton();
              ExecutingSession.thisCMB13.HorizontalAlignment = HorizontalAlignment.Left;
              ExecutingSession.thisCMB13.VerticalAlignment = System.Windows.VerticalAlignment.Center;
              ExecutingSession.thisCMB13.Style = thisCMBtnStyle;
              ExecutingSession.thisCMB13.Width = 15;
              ExecutingSession.thisCMB13.Height = 15;
              ExecutingSession.thisCMB13.IsEnabled = true;
              ExecutingSession.thisCMB13.Name = "checkMbCon";

              Grid.SetRow(ExecutingSession.thisCMB13, 1);
              Grid.SetColumn(ExecutingSession.thisCMB13, 2);
              ExecutingSession.thisTransferGrid.Children.Add(ExecutingSession.thisCMB13);

              ExecutingSession.thisCMB12 = null;

            }));
          }



        }
        else
        {
          //Query Text Box
          ExecutingSession.txtQueryResult.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.txtQueryResult.Text = "";

          }));

          //Query Result Label
          ExecutingSession.lblQueryStatusResult.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.lblQueryStatusResult.Content = "Not Generated";

          }));

          // Mirror of the success branch: the cross replaces any check mark and clears its
          // reference.
          if (ExecutingSession.thisCMB14 == null)
          {
            ExecutingSession.thisQueryGrid.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
              ExecutingSession.thisQueryGrid.Children.Remove(ExecutingSession.thisCMB15);

              Style thisCMBtnStyle = this.ErrorCrossTab["ErrorCrossButton"] as Style;
              ExecutingSession.thisCMB14 = new ErrorCrossButton();
              ExecutingSession.thisCMB14.HorizontalAlignment = HorizontalAlignment.Left;
              ExecutingSession.thisCMB14.VerticalAlignment = System.Windows.VerticalAlignment.Center;
              ExecutingSession.thisCMB14.Style = thisCMBtnStyle;
              ExecutingSession.thisCMB14.Width = 15;
              ExecutingSession.thisCMB14.Height = 15;
              ExecutingSession.thisCMB14.IsEnabled = true;
              ExecutingSession.thisCMB14.Name = "checkMbRes";

              Grid.SetRow(ExecutingSession.thisCMB14, 0);
              Grid.SetColumn(ExecutingSession.thisCMB14, 2);
              ExecutingSession.thisQueryGrid.Children.Add(ExecutingSession.thisCMB14);

              ExecutingSession.thisCMB15 = null;

            }));
          }

          ExecutingSession.lblDataTransferResult.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.lblDataTransferResult.Content = "Not Transferred";

          }));

          if (ExecutingSession.thisCMB12 == null)
          {
            ExecutingSession.thisTransferGrid.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
              ExecutingSession.thisTransferGrid.Children.Remove(ExecutingSession.thisCMB13);

              Style thisCMBtnStyle = this.ErrorCrossTab["ErrorCrossButton"] as Style;
              ExecutingSession.thisCMB12 = new ErrorCrossButton();
              ExecutingSession.thisCMB12.HorizontalAlignment = HorizontalAlignment.Left;
              ExecutingSession.thisCMB12.VerticalAlignment = System.Windows.VerticalAlignment.Center;
              ExecutingSession.thisCMB12.Style = thisCMBtnStyle;
              ExecutingSession.thisCMB12.Width = 15;
              ExecutingSession.thisCMB12.Height = 15;
              ExecutingSession.thisCMB12.IsEnabled = true;
              ExecutingSession.thisCMB12.Name = "checkMbRes";

              Grid.SetRow(ExecutingSession.thisCMB12, 1);
              Grid.SetColumn(ExecutingSession.thisCMB12, 2);
              ExecutingSession.thisTransferGrid.Children.Add(ExecutingSession.thisCMB12);

              ExecutingSession.thisCMB13 = null;

            }));
          }

        }

        // Reset so the next run doesn't stop at its first row.
        ExecutingSession.m_abort = false;

      }
      catch (Exception ex)
      {

        // Errors from any step, including one stored by an insert thread, are shown on the UI
        // thread; a table created before the failure is left in place.
        this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          MessageBox.Show("Operation NOT Completed.\n" + "Error: " + ex.Message, "Exception Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }));

        ExecutingSession.m_abort = false;

      }
      finally
      {
        // Runs on success, abort and failure alike.
        ExecutingSession.thisProgBar.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          ExecutingSession.thisProgBar.IsIndeterminate = true;
          ExecutingSession.thisProgBar.Visibility = System.Windows.Visibility.Hidden;


        }));


        //Allow changing execution method now, since the execution has been completed
        ExecutingSession.lblDataTransferStatus.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          ExecutingSession.lblDataTransferStatus.Visibility = System.Windows.Visibility.Hidden;

        }));

        ExecutingSession.thisPlayStopGrid.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          ExecutingSession.thisPlayStopGrid.Children.Remove(ExecutingSession.thisStopBtn);

          Style thisPlayBtnStyle = this.PlayTab["PlayButton"] as Style;

          // A new PlayButton with its Click handler re-attached replaces the one removed at the
          // start, in the same grid cell.
          ExecutingSession.thisPlayBtn = new PlayButton();
          ExecutingSession.thisPlayBtn.HorizontalAlignment = HorizontalAlignment.Center;
          ExecutingSession.thisPlayBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
          ExecutingSession.thisPlayBtn.Style = thisPlayBtnStyle;
          ExecutingSession.thisPlayBtn.Width = 45;
          ExecutingSession.thisPlayBtn.Height = 45;
          ExecutingSession.thisPlayBtn.IsEnabled = true;
          ExecutingSession.thisPlayBtn.Click += new RoutedEventHandler(this.thisPlayBtn_Click);

          Grid.SetRow(this.ExecutingSession.thisPlayBtn, 0);
          Grid.SetColumn(this.ExecutingSession.thisPlayBtn, 1);
          ExecutingSession.thisPlayStopGrid.Children.Add(ExecutingSession.thisPlayBtn);
        }));

        // Only the worker's own connection is closed here; insert threads close theirs.
        if (ExecutingSession.thisDBTools.IsConnected)
        {
          ExecutingSession.thisDBTools.CloseConnection();
        }
        IsExecuting = false;
      }

    }


    /// <summary>
    /// Polls the shared counters every 200 ms on a second background worker and writes them to the
    /// label and progress bar.
    /// </summary>
    private void ProgressBarUpdaterWorker_DoWork(object sender, DoWorkEventArgs e)
    {
      bool IsTransferring = true;

      do
      {

        // On abort it shows an indeterminate bar and stops polling; DoWork's finally later hides
        // it.
        if (ExecutingSession.m_abort)
        {

          ExecutingSession.lblDataTransferStatus.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.lblDataTransferStatus.Content = "Aborting..";

          }));


          ExecutingSession.thisProgBar.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
          {
            ExecutingSession.thisProgBar.IsIndeterminate = true;


          }));

          break;
        }

        ExecutingSession.lblDataTransferStatus.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          ExecutingSession.lblDataTransferStatus.Content = "Transferring: " + ExecutingSession.m_NoOfRecordsAdded.ToString() + " - " + ExecutingSession.m_NoTotalRecordsToBeAdded.ToString();

        }));


        ExecutingSession.thisProgBar.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          // Percentage of rows added, in integer arithmetic: 250 of 1000 gives 25. With zero rows
          // the bar shows 100 instead of dividing by zero.
          int barValue = ExecutingSession.m_NoTotalRecordsToBeAdded == 0 ? 100 : (100 * ExecutingSession.m_NoOfRecordsAdded) / ExecutingSession.m_NoTotalRecordsToBeAdded;
          ExecutingSession.thisProgBar.Value = barValue;


        }));

        Thread.Sleep(200);
        // The loop runs at least once and ends when every insert thread has finished.
        IsTransferring = ExecutingSession.m_NoOfThreadsNotYetCompleted > 0;

      } while (IsTransferring);


    }

    /// <summary>
    /// Splits rows into m_nThreadCntAux consecutive slices: the first nMod slices get nPerThread +
    /// 1 rows and the rest nPerThread, so with the values DataTransferWorker_DoWork computes every
    /// row is dealt exactly once.
    /// </summary>
    public List<string[]>[] DealRecords(string[][] preProcessedResultSet, int nPerThread, int nMod, int m_nThreadCntAux)
    {
      List<string[]>[] multiDimListArr = null;

      List<int> extraRecordPerThread = new List<int>();

      // With nMod 1 and three threads the list is 1, 0, 0.
      for (int n = 0; n < m_nThreadCntAux; n++)
        extraRecordPerThread.Add(n < nMod ? 1 : 0);

      // Index of the next undealt row, carried across slices so they stay consecutive.
      int lastCount = 0;

      //Delegate the data
      try
      {

        multiDimListArr = new List<string[]>[m_nThreadCntAux];

        for (int itr = 0; itr < m_nThreadCntAux; itr++)
        {

          List<string[]> itrList = new List<string[]>();
          for (int nState = 0; nState < nPerThread + extraRecordPerThread[itr]; nState++)
          {

            itrList.Add(preProcessedResultSet[lastCount]);
            lastCount++;
          }
          multiDimListArr[itr] = itrList;

        }


      }
      catch (Exception)
      {
      }

      return multiDimListArr;
    }

    /// <summary>
    /// Thread body: obj is the object array of slice, connection string and insert template. Each
    /// row is inserted separately through LogToDatabase over this thread's connection.
    /// </summary>
    private void Thread_Process(object obj)
    {

      object[] arrObj = (object[])obj;
      List<string[]> thrdList = (List<string[]>)arrObj[0];
      string thrdCnStr = (string)arrObj[1];
      string sInsertStr = (string)arrObj[2];
      DbTools objThreadDb = null;

      try
      {


        if (thrdList != null)
        {
          // An empty slice opens no connection, but the finally still counts the thread as done.
          if (thrdList.Count > 0)
          {


            objThreadDb = new DbTools();
            objThreadDb.ConnectionStr = thrdCnStr;
            objThreadDb.Connect();


            foreach (string[] values in thrdList)
            {
              try
              {


                // Abort is checked before each row, so after Stop at most the row in progress
                // completes.
                if (ExecutingSession.m_abort)
                  break;


                // A failed row is skipped and the thread goes on; LogToDatabase has already stored
                // the error message for the worker to report.
                LogToDatabase(objThreadDb, sInsertStr, values);

                // Incremented with Interlocked because several threads update the same counter the
                // poller reads.
                Interlocked.Increment(ref ExecutingSession.m_NoOfRecordsAdded);

              }
              catch
              {
              }


            }

          }
        }




      }
      catch (Exception ex)
      {
        // Errors outside the row loop, such as failing to connect, are stored for the worker; a
        // later error overwrites an earlier one.
        ExecutingSession.m_sThreadError = ex.Message;
      }
      finally
      {

        // Decrement and test in one atomic step, so only the last thread to finish sees zero and
        // releases the waiting worker.
        if (Interlocked.Decrement(ref ExecutingSession.m_NoOfThreadsNotYetCompleted) == 0)
        {
          ExecutingSession.eventHandler.Set();
        }

        if (objThreadDb != null)
        {
          if (objThreadDb.IsConnected)
          {
            objThreadDb.CloseConnection();
          }
        }
      }



    }




    /// <summary>
    /// Wraps a name in brackets and doubles any closing bracket, so a]b becomes [a]]b]; null gives
    /// [].
    /// </summary>
    private static string QuoteColumnName(string name)
    {
      return "[" + (name ?? "").Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Fills the insert template with one row and runs it. Single quotes are doubled because each
    /// value sits inside '...' in the template, so O'Neil is sent as 'O''Neil'. A null value
    /// formats as an empty string; a row with fewer fields than columns makes string.Format throw
    /// FormatException, and extra fields are ignored.
    /// </summary>
    public void LogToDatabase(DbTools objDb, string sInsertStr, string[] values)
    {

      string sLogdata = "";

      try
      {
        string[] escapedValues = values.Select(v => v == null ? null : v.Replace("'", "''")).ToArray();
        sLogdata = string.Format(sInsertStr, escapedValues);
        objDb.ExecuteSQL(sLogdata, 4000);

      }
      catch (Exception ex)
      {
        //The row is not counted as added, and DataTransferWorker_DoWork reports the error at the end
        ExecutingSession.m_sThreadError = ex.Message;
        // Rethrown so Thread_Process skips the count increment for this row.
        throw;
      }

    }

  }
}
