/*
 * A Windows service that polls an import folder and loads order files into a SQL Server database.
 * OnStart opens an append-mode log and reads connection and interval settings from an ini file
 * beside the executable, creating that file with defaults if it is absent. It then builds the
 * connection string and starts a repeating timer. Each tick reads the folder path from the
 * SETTINGS table. Only while a Ready.txt marker is present does it turn each matching order file
 * into an ORDERS row plus ORDERS_COMM lines, in one transaction. The log writer, connection string
 * and timer are fields set in OnStart and shared by the ticks until OnStop.
 */
using aejw;
using System;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Data.SqlClient;
using System.IO;


using System.Timers;
namespace ServiceLVision
{
    /// <summary>
    /// Program hosts this class through ServiceBase.Run. The control manager calls OnStart and
    /// OnStop, and the timer calls timer1_Elapsed between them.
    /// </summary>
    public class ServiceLVision : ServiceBase
    {
        // Логи-файл
        StreamWriter file;
        // Таймер отслеживания папки закачки
        private System.Timers.Timer timer1;
        // Объект подключения
        SqlConnection conn;
        /// <summary>
        /// conStr builds this once from the ini values. Each tick creates its connection from it,
        /// so ini edits take effect only after a restart.
        /// </summary>
        string connectionString = "";
        string Database = "";
        string Server = "";
        /// <summary>
        /// The folder of logistic.mdf. conStr appends the file name directly, so the value must end
        /// with a backslash.
        /// </summary>
        string Path = "";
        string User = "";
        string Password = "";
        /// <summary>
        /// The timer period in milliseconds. OnStart always replaces it with the ini Interval
        /// value.
        /// </summary>
        int interval = 10000;
        public ServiceLVision()
        {
            // Sets ServiceName to the same value the installer registers.
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            // Открытие лог-файла
            file = new StreamWriter(new FileStream(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceLVision.log"), FileMode.Append));
            // The log sits beside the executable and is opened for append, so entries accumulate
            // across restarts. Each write is flushed at once, keeping the file current while the
            // writer stays open.
            file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss")+ " ServiceLVision стартовал");
            file.Flush();
            // On first start the ini is missing, so all six keys are written with defaults before
            // being read back below. An existing file is not rewritten.
            if (!System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceLVision.ini")))
            {
                file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " ServiceLVision.ini не найден");
                file.Flush();
                cIni sysSettingsIni = new cIni(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceLVision.ini"));
                sysSettingsIni.WriteValue("DB", "Database", "SQLEXPRESS");
                sysSettingsIni.WriteValue("DB", "Server", "localhost");
                sysSettingsIni.WriteValue("DB", "Path", @"C:\Program Files\Microsoft SQL Server\MSSQL.1\MSSQL\Data\");
                sysSettingsIni.WriteValue("DB", "User", "sa");
                sysSettingsIni.WriteValue("DB", "Password", "<password>");
                sysSettingsIni.WriteValue("DB", "Interval", "10000");
            }
            cIni sysSettingsIni1 = new cIni(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceLVision.ini"));
            Database = sysSettingsIni1.ReadValue("DB", "Database", "");
            Server = sysSettingsIni1.ReadValue("DB", "Server", "");
            Path = sysSettingsIni1.ReadValue("DB", "Path", "");
            User = sysSettingsIni1.ReadValue("DB", "User", "");
            Password = sysSettingsIni1.ReadValue("DB", "Password", "");
            // Convert.ToInt32 throws on text that is not a whole number, so OnStart then fails
            // before the timer exists.
            interval = Convert.ToInt32(sysSettingsIni1.ReadValue("DB", "Interval", "10000"));
            // This must run after the DB values are read and before the timer starts, because
            // ticks use connectionString as it stands.
            conStr();
            // Запуск цикла сканирования папки закачки
            timer1 = new System.Timers.Timer();
            // Setting Enabled already starts the timer. Changing Interval restarts the count, so
            // the first tick comes one full interval after startup.
            this.timer1.Enabled = true;
            this.timer1.Interval = interval;
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
            // With AutoReset, a tick comes every interval. A tick that overlaps a running scan is
            // dropped by the lock in timer1_Elapsed.
            this.timer1.AutoReset = true;
            this.timer1.Start();

        }
        /// <summary>
        /// Создает строку подключения 
        /// </summary>
        private void conStr()
        {
            // Example: Server localhost, Database SQLEXPRESS and Path C:\Data\ give
            // Server=localhost\SQLEXPRESS; AttachDbFilename=C:\Data\logistic.mdf. So Database
            // names the SQL Server instance, and the data file is attached from Path.
            connectionString = "Server=" + Server + "\\" + Database + "; AttachDbFilename=" + Path + "logistic.mdf;Persist Security Info=True;User ID=" + User + ";Password=" + Password + ";Connect Timeout=10";
        }
        /// <summary>
        /// Остановка сервиса
        /// </summary>
        protected override void OnStop()
        {
            // Stopping the timer first keeps new ticks from starting while the log writer is
            // closed below.
            timer1.Stop();
            // Закрытие лог-файла
            file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " ServiceLVision остановлен");
            file.Flush();
            // Closing the writer also closes its FileStream and releases the log file.
            file.Close();
        }
        
        
        /// <summary>
        /// Elapsed runs on a thread-pool thread and may fire again while a previous scan is still
        /// running. Such a tick is skipped, so that one scan at a time uses the conn field.
        /// </summary>
        private void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer object itself is the lock. Returning here skips the tick without touching
            // conn or the log.
            if (!System.Threading.Monitor.TryEnter(timer1)) return;
            #region Сканирование папки закачки
            // This stays empty when SETTINGS has no row or a NULL PATH_IN. Directory.Exists("") is
            // false, so the missing-folder message is logged.
            string Path_IN ="";
            // A new connection replaces the field's previous one each tick. With pooling on by
            // default, Open may reuse a pooled physical connection.
            conn = new SqlConnection(connectionString);
            
            try
            {
               
                SqlCommand myCommand;
                SqlDataReader rdr;
                //Открываем подключение
                conn.Open();
                //Запрос на получение информации из таблицы SETTINGS
                myCommand = conn.CreateCommand();
                myCommand.CommandText = "SELECT PATH_IN FROM SETTINGS";
                rdr = myCommand.ExecuteReader();
                // Only the first row is used, however many SETTINGS holds.
                if (rdr.Read())
                {
                  if (rdr["PATH_IN"] != DBNull.Value)
                  Path_IN = Convert.ToString(rdr["PATH_IN"]); 
                }
                // The reader must be closed before the next command runs. Without MARS in the
                // connection string, the connection carries one open reader at a time.
                if(rdr!=null)
                    rdr.Close();
                // Any failed file clears this flag. Ready.txt is removed at the end only if no
                // file logged an error.
                bool noErrors = true;
                // Проверка существования директорий
                if (Directory.Exists(Path_IN))
                {
                    
                    try
                    {
                        // Ready.txt gates the scan: without it the folder is left alone this tick.
                        // Path_IN is joined by plain concatenation, so C:\In\ gives
                        // C:\In\Ready.txt, and a value without a trailing backslash misses the
                        // file.
                        if (File.Exists(Path_IN + "Ready.txt"))
                        {
                            // The type code per extension: .rno is 0, .pro is 1, .rro is 2 and
                            // .sfo is 3.
                            int type = 0;
                            DirectoryInfo di = new DirectoryInfo(Path_IN);
                            // GetFiles lists only the top level of the folder, in no guaranteed
                            // order.
                            foreach (FileInfo fl in di.GetFiles()) // Сканирование по файлам
                            {
                                if (fl.Name != "Ready.txt")
                                {
                                    // IndexOf finds the extension anywhere in the name, so
                                    // a.pro.bak also qualifies. Other files are skipped and stay
                                    // in the folder.
                                    if ((fl.Name.IndexOf(".pro") >= 0) || (fl.Name.IndexOf(".rno") >= 0) || (fl.Name.IndexOf(".rro") >= 0) || (fl.Name.IndexOf(".sfo") >= 0))
                                    {
                                        // The checks run in sequence and the last match wins:
                                        // x.rno.sfo gets 3, while x.rro gets 2.
                                        if (fl.Name.IndexOf(".rno") >= 0) type = 0;
                                        if (fl.Name.IndexOf(".pro") >= 0) type = 1;
                                        if (fl.Name.IndexOf(".rro") >= 0) type = 2;
                                        if (fl.Name.IndexOf(".sfo") >= 0) type = 3;
                                        try
                                        {
                                            // The file is read as Windows code page 1251. Opening
                                            // it fails if another process holds it open for
                                            // writing; the outer catch logs that IOException, and
                                            // Ready.txt is kept.
                                            StreamReader sr = new StreamReader(new FileStream(Path_IN + fl.Name, FileMode.Open), Encoding.GetEncoding(1251));
                                            // This stays 0 unless the ORDERS insert returns a new
                                            // identity. It decides both whether lines are loaded
                                            // and whether the file is deleted.
                                            int id_order = 0;
                                            // Counts every line after the header and gives each
                                            // batched parameter a unique suffix.
                                            int count_comm = 0;
                                            // Null until an order insert begins, so finally
                                            // disposes a transaction only when one was started.
                                            SqlTransaction tr = null;
                                            try
                                            {
                                                // Чтение из файла первой строки
                                                string Line;
                                                // An empty file has no header, so nothing is
                                                // inserted, id_order stays 0 and the file remains.
                                                if ((Line = sr.ReadLine()) != null)
                                                {
                                                    // The header fields in order are INVOICE, CUSTOMER,
                                                    // ID_CUSTOMER, P1, DATE, then optional P2 to P4.
                                                    string[] values = Line.Split('|');
                                                    string P2 = "";
                                                    string P3 = "";
                                                    string P4 = "";
                                                    // Five fields are required. A sixth to eighth fill
                                                    // P2 to P4, and any later fields are ignored, so a
                                                    // five-field header leaves all three empty.
                                                    if (values.Length >= 5)
                                                    {
                                                        if (values.Length >= 6) P2 = values[5];
                                                        if (values.Length >= 7) P3 = values[6];
                                                        if (values.Length >= 8) P4 = values[7];
                                                        // Проверка заказа на наличие его в базе LVision
                                                        myCommand = conn.CreateCommand();
                                                        myCommand.CommandText = "SELECT * FROM ORDERS WHERE ISNULL(STATE,0) < 4 AND INVOICE=@INVOICE";
                                                        myCommand.Parameters.Add("@INVOICE", SqlDbType.NVarChar, values[0].Length);
                                                        myCommand.Parameters["@INVOICE"].Value = values[0];
                                                        // This lookup runs outside any transaction, because
                                                        // none has started for this file yet.
                                                        rdr = myCommand.ExecuteReader();
                                                        // An existing order with ISNULL(STATE,0) below 4
                                                        // matches, so a NULL STATE counts as 0. Such a file
                                                        // is deleted unread, and the scan goes on to the next file.
                                                        if (rdr.Read())
                                                        {
                                                            // Both readers are closed before the delete so the
                                                            // FileStream releases the file. Closing them again
                                                            // in finally has no further effect.
                                                            rdr.Close();
                                                            sr.Close(); // закрытие файла, если заказ уже присутствует в базе
                                                            File.Delete(Path_IN + fl.Name); // Удаление файла, если заказ уже присутствует в базе
                                                            // continue skips the deletion below but still runs
                                                            // finally, where tr is still null.
                                                            continue;
                                                        }
                                                        else
                                                        {
                                                            // если закааз не присутствует в базе LVision
                                                            rdr.Close();
                                                            // Создание заказа в базе
                                                            myCommand = conn.CreateCommand();
                                                            // The order and its lines are written in one transaction,
                                                            // so a file that fails partway leaves no order behind.
                                                            tr = conn.BeginTransaction();
                                                            // Every later command for this file must carry tr.
                                                            // SqlClient rejects a command on a connection with a
                                                            // pending local transaction unless it is enlisted in
                                                            // that transaction.
                                                            myCommand.Transaction = tr;
                                                            // SCOPE_IDENTITY yields the identity made by this
                                                            // insert, and ExecuteScalar returns it as the new
                                                            // order id.
                                                            myCommand.CommandText =
                                                                "insert into ORDERS (INVOICE, CUSTOMER,DATE,ID_CUSTOMER,TYPE,P1,P2,P3,P4) " +
                                                                "values(@INVOICE,@CUSTOMER,@DATE,@ID_CUSTOMER,@TYPE,@P1,@P2,@P3,@P4); " +
                                                                "select SCOPE_IDENTITY();";
                                                            myCommand.Parameters.Add("@INVOICE", SqlDbType.NVarChar, values[0].Length);
                                                            myCommand.Parameters["@INVOICE"].Value = values[0];
                                                            myCommand.Parameters.Add("@CUSTOMER", SqlDbType.NVarChar, values[1].Length);
                                                            myCommand.Parameters["@CUSTOMER"].Value = values[1];
                                                            myCommand.Parameters.Add("@ID_CUSTOMER", SqlDbType.NVarChar, values[2].Length);
                                                            myCommand.Parameters["@ID_CUSTOMER"].Value = values[2];
                                                            myCommand.Parameters.Add("@P1", SqlDbType.NVarChar, values[3].Length);
                                                            myCommand.Parameters["@P1"].Value = values[3];
                                                            myCommand.Parameters.Add("@P2", SqlDbType.NVarChar, P2.Length);
                                                            myCommand.Parameters["@P2"].Value = P2;
                                                            myCommand.Parameters.Add("@P3", SqlDbType.NVarChar, P3.Length);
                                                            myCommand.Parameters["@P3"].Value = P3;
                                                            myCommand.Parameters.Add("@P4", SqlDbType.NVarChar, P4.Length);
                                                            myCommand.Parameters["@P4"].Value = P4;
                                                            // DATE gets the header text as it stands, and TYPE
                                                            // gets the type code as text. Both are converted to
                                                            // the declared types when the command runs.
                                                            myCommand.Parameters.Add("@DATE", SqlDbType.DateTime, values[4].Length);
                                                            myCommand.Parameters["@DATE"].Value = values[4];
                                                            myCommand.Parameters.Add("@TYPE", SqlDbType.Int, Convert.ToString(type).Length);
                                                            myCommand.Parameters["@TYPE"].Value = Convert.ToString(type);

                                                            id_order = Convert.ToInt32(myCommand.ExecuteScalar());
                                                        }

                                                        // id_order is above 0 only when the insert above returned a
                                                        // new identity.
                                                        if (id_order > 0)
                                                        {

                                                            // Line inserts gather in this command until it is
                                                            // executed, inside the same transaction as the
                                                            // order.
                                                            SqlCommand myCommand_in = conn.CreateCommand();
                                                            myCommand_in.Transaction = tr;
                                                            string quantity;
                                                            myCommand_in.CommandText = "";
                                                            while ((Line = sr.ReadLine()) != null)
                                                            {

                                                                //Запись данных в базу 
                                                                values = Line.Split('|');
                                                                // Only lines with exactly two fields, code and
                                                                // quantity, are loaded. Blank or malformed lines are
                                                                // passed over.
                                                                if (values.Length == 2)
                                                                {
                                                                    // SQL Server takes at most 2100 parameters in a request,
                                                                    // so a batch of 1000 lines is sent and a new one begun.
                                                                    if (myCommand_in.Parameters.Count == 2000)
                                                                    {
                                                                        // At this point 1000 lines hold 2000 parameters, and
                                                                        // @ID_ORDERS makes 2001. With 1001 lines, the 1001st
                                                                        // triggers this send of the first 1000 and then
                                                                        // opens the next batch.
                                                                        myCommand_in.Parameters.Add("@ID_ORDERS", SqlDbType.Int, Convert.ToString(id_order).Length);
                                                                        myCommand_in.Parameters["@ID_ORDERS"].Value = Convert.ToString(id_order);
                                                                        myCommand_in.ExecuteNonQuery();
                                                                        // The new command starts with empty text and no
                                                                        // parameters, so the check after the loop sees only
                                                                        // lines added since.
                                                                        myCommand_in = conn.CreateCommand();
                                                                        myCommand_in.Transaction = tr;
                                                                    }
                                                                    // The product lookup also needs tr, because the
                                                                    // transaction is still open.
                                                                    myCommand = conn.CreateCommand();
                                                                    myCommand.Transaction = tr;
                                                                    myCommand.CommandText = "SELECT T1,Weight FROM COMM WHERE ID=@ID;";
                                                                    myCommand.Parameters.AddWithValue("@ID", values[0]);
                                                                    rdr = myCommand.ExecuteReader();
                                                                    // A code missing from COMM keeps the file's quantity
                                                                    // unchanged.
                                                                    if (rdr.Read())
                                                                    {
                                                                        // If T1 is 0, the file quantity is kept. Otherwise
                                                                        // it is divided by Weight and rounded: 12 with
                                                                        // Weight 5 gives 2.4, sent as 2. Math.Round rounds
                                                                        // halves to even, so 2.5 also becomes 2.
                                                                        if (Convert.ToInt32(rdr["T1"]) == 0) quantity = values[1];
                                                                        else quantity = Convert.ToString(Math.Round(Convert.ToDouble(values[1]) / Convert.ToDouble(rdr["Weight"])));
                                                                    }
                                                                    else
                                                                    {
                                                                        quantity = values[1];
                                                                    }
                                                                    // Must close before the next lookup and before
                                                                    // myCommand_in executes, since the connection allows
                                                                    // one open reader.
                                                                    rdr.Close();
                                                                    // The lines of one file are added to a batch of
                                                                    // inserts, sent in one round trip when it is full or
                                                                    // after the read loop.
                                                                    myCommand_in.CommandText =
                                                                        myCommand_in.CommandText +
                                                                        " insert into ORDERS_COMM (ID_ORDERS,CODE,COUNT)" +
                                                                        " values(@ID_ORDERS,@CODE" + Convert.ToString(count_comm) +
                                                                        ",@COUNT" + Convert.ToString(count_comm) +
                                                                        "); ";
                                                                    // The suffix comes from count_comm, so the third
                                                                    // line after the header gets @CODE2 and @COUNT2.
                                                                    myCommand_in.Parameters.Add("@CODE" + Convert.ToString(count_comm), SqlDbType.NVarChar, values[0].Length);
                                                                    myCommand_in.Parameters["@CODE" + Convert.ToString(count_comm)].Value = values[0];
                                                                    myCommand_in.Parameters.Add("@COUNT" + Convert.ToString(count_comm), SqlDbType.NVarChar, quantity.Length);
                                                                    myCommand_in.Parameters["@COUNT" + Convert.ToString(count_comm)].Value = quantity;
                                                                }
                                                                // Advances on every line, loaded or not, so suffixes
                                                                // may have gaps but never repeat.
                                                                count_comm++;
                                                            }
                                                            // Sends the final partial batch. A body with no
                                                            // loaded lines leaves the text empty, and the order
                                                            // is committed without lines.
                                                            if (myCommand_in.CommandText != "")
                                                            {
                                                                // @ID_ORDERS is added once per batch and shared by
                                                                // every insert in it.
                                                                myCommand_in.Parameters.Add("@ID_ORDERS", SqlDbType.Int, Convert.ToString(id_order).Length);
                                                                myCommand_in.Parameters["@ID_ORDERS"].Value = Convert.ToString(id_order);
                                                                myCommand_in.ExecuteNonQuery();
                                                            }
                                                            // The commit makes the order and all its batches
                                                            // visible together, and only after it can the file
                                                            // be deleted.
                                                            tr.Commit();
                                                        }
                                                        else
                                                        {
                                                            // Если не удалось записать в базу заказ, то его файл остается на месте и в лог пишется ошибка
                                                            noErrors = false;
                                                            file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " Ошибка при записи данных с файла" + fl.Name);
                                                            file.Flush();
                                                        }
                                                    }
                                                }
                                                // The reader is closed here because File.Delete
                                                // fails on a file that is still open.
                                                sr.Close();
                                                // The file is removed only after its order and lines
                                                // were written. A file with fewer than five header
                                                // fields leaves id_order at 0 and stays in the folder.
                                                if (id_order > 0) File.Delete(Path_IN + fl.Name);
                                            }
                                            catch (SqlException ex)
                                            {
                                                // Any SQL failure, in the insert, a lookup or a
                                                // batch, lands here. finally then rolls back the
                                                // uncommitted order, so the file stays for the next
                                                // tick.
                                                noErrors = false;
                                                file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " Ошибка при записи данных с файла" + fl.Name);
                                                file.Flush();
                                            }
                                            finally
                                            {
                                                // Runs on every path, including continue. A second
                                                // Close has no further effect.
                                                sr.Close();
                                                // A reader left open by a failed line is closed, and an
                                                // order not committed is rolled back.
                                                rdr.Close();
                                                if (tr != null) tr.Dispose();
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // Non-SQL failures land here, such as a failed open or
                                            // delete or a quantity that is not a number. If the
                                            // commit succeeded but the delete failed, the next
                                            // tick finds the invoice in ORDERS, provided its STATE
                                            // is below 4, and deletes the file then.
                                            noErrors = false;
                                            file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " Ошибка при работе с файлом" + fl.Name);
                                            file.Flush();
                                        }

                                    }
                                }
                            }
                            // A failure keeps Ready.txt, so the folder is scanned again on the
                            // next tick.
                            if (noErrors) File.Delete(Path_IN + "Ready.txt");
                        }

                    }
                    catch (SqlException ex)
                    {
                        // Only SqlException is caught here. Other exceptions from listing the
                        // folder leave the handler after the outer finally runs.
                        file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + "Ошибка при сканировании файлов в директори " + Path_IN);
                        file.Flush();
                    }
                }
                else
                {
                    // Repeated on each tick while the folder is missing.
                    file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " Не найдена папка " + Path_IN);
                    file.Flush();
                }
                // Closes the connection on the normal path. finally repeats this for the error
                // paths, where a second Close does nothing.
                conn.Close();
            }
            catch (SqlException ex)
            {
                // Covers failures to open the connection or read SETTINGS, and logs the full
                // exception text.
                file.WriteLine(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " Ошибка подключения к базе данных" + ex.ToString());
                file.Flush();
            }
            finally
            {
                // Runs even when Open failed. Close on an unopened connection has no effect.
                conn.Close();
                // Reached only after TryEnter succeeded, because the early return comes before the
                // try. Releasing the lock lets the next tick start a scan.
                System.Threading.Monitor.Exit(timer1);
            }
            #endregion
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// With AutoLog off, ServiceBase writes no start or stop entries to the Windows event log,
        /// and ServiceLVision.log records them instead.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // ServiceLVision
            // 
            this.AutoLog = false;
            this.ServiceName = "ServiceLVision";
        }

    }
}
