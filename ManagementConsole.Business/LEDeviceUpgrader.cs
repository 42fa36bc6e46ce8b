/*
 * Upgrades a list of devices from one device type to a mapped replacement type, driven by an XML
 * map file. LEDeviceUpgradeInfo loads that map and caches it, reloading only when the path changes
 * or the file's write time moves forward. A caller gets an ILEDeviceUpgrader from the factory and
 * calls Start, which runs upgradeThreadMain on a new thread and waits for it. That thread opens an
 * appended log, stops the listed services that are running, runs upgradeDevices, restarts the ones
 * it stopped and then raises UpgradeFinished. Progress text goes to UpgradeProgress subscribers
 * and to the log, and Cancel sets a flag that is checked before each device.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Text;
using System.Threading;
using System.IO;
using System.ServiceProcess;
using System.Xml;
using Interop.PMLProductInfo;


namespace ManagementConsole.Business
{
    /// <summary>
    /// Raised from the finally block of upgradeThreadMain, so it fires whether the upgrade
    /// succeeded or failed.
    /// </summary>
    public delegate void UpgradeFinishedHandler(object sender);
    /// <summary>
    /// Raised by showProgressMessage for each status or error line, on the worker thread.
    /// </summary>
    public delegate void UpgradeProgressHandler(object sender, string message);

    #region LEDeviceUpgradeInfo

    /// <summary>
    /// One entry of the upgrade map: a source device type display name, its replacement type, and
    /// the label pairs whose quantities are remapped. The ID fields stay 0 until upgradeDevices
    /// looks them up.
    /// </summary>
    public class LEDeviceUpgradeInfo
    {
        /// <summary>
        /// Pair of label names read from the LE and Native attributes of a child element;
        /// upgradeDevices resolves each name to a quantity ID.
        /// </summary>
        public class LEDeviceLableInfo
        {
            public string LELabel;
            public string NativeLabel;
            public LEDeviceLableInfo()
            {
                LELabel = string.Empty;
                NativeLabel = string.Empty;
            }

            public LEDeviceLableInfo(string LELabel_, string NativeLabel_)
            {
                LELabel = LELabel_;
                NativeLabel = NativeLabel_;
            }
        }

        public string LEDeviceType;
        public string NativeDeviceType;
        /// <summary>
        /// Holds LEDeviceLableInfo items in file order.
        /// </summary>
        public ArrayList Labels;

        /// <summary>
        /// Set by upgradeDevices from the devicetype table. A display name that is not found leaves
        /// 0, and an entry whose NativeDeviceTypeID is 0 is never chosen for a device.
        /// </summary>
        public int LEDeviceTypeID;
        public int NativeDeviceTypeID;

        // cache of LEDeviceUpgradeMap, TimeStamp of map file, file path.
        static private ArrayList LEDeviceUpgradeMap = null;
        /// <summary>
        /// Only mapFileName is reset on a missing file or a load error. A blank name then fails the
        /// path comparison, so the next call reloads even though this timestamp keeps its old
        /// value.
        /// </summary>
        static private DateTime mapFileTimestamp = DateTime.MinValue;
        static private string mapFileName = string.Empty;

        public LEDeviceUpgradeInfo(string LEDeviceType_, string NativeDeviceType_)
        {
            LEDeviceType = LEDeviceType_;
            NativeDeviceType = NativeDeviceType_;

            Labels = new ArrayList();
        }

        /// <summary>
        /// Uses the default map file path.
        /// </summary>
        public static ArrayList GetLEDeviceUpgradeMap()
        {
            return GetLEDeviceUpgradeMap(null);
        }

        /// <summary>
        /// Returns the shared static list itself, which is cleared and refilled in place, so a
        /// reference a caller holds follows later reloads. The result is an empty list when the
        /// file is missing or any load or parse step throws. Example: a second call with the same
        /// path and an unchanged write time returns the cached list without reading the file.
        /// </summary>
        public static ArrayList GetLEDeviceUpgradeMap(string upgradeInfoFile)
        {
            string upgradeMapFile;

            if (null == LEDeviceUpgradeMap)
                LEDeviceUpgradeMap = new ArrayList();

            try
            {
                if (null == upgradeInfoFile || upgradeInfoFile == String.Empty)
                {
                    // Default location is bin\LEUpgrade.xml under the folder reported by
                    // ProductDirectories.System.
                    ProductDirectories pd = new ProductDirectoriesClass();
                    upgradeMapFile = pd.System + "\\bin\\LEUpgrade.xml";
                }
                else
                    upgradeMapFile = upgradeInfoFile;

                // A missing file empties the cache and forgets its name, so the next call that
                // finds a file reloads it.
                if (!File.Exists(upgradeMapFile))
                {
                    LEDeviceUpgradeMap.Clear();
                    mapFileName = string.Empty;
                    return LEDeviceUpgradeMap;
                }

                DateTime mapFileTimestamp_ = File.GetLastWriteTime(upgradeMapFile);
                // The path comparison ignores case. Example: the map was cached from a file
                // written at 10:00 and the file is rewritten at 10:05, so the later write time
                // triggers a rebuild. The same path in different casing with an unchanged write
                // time reuses the cache.
                if (0 != String.Compare(mapFileName, upgradeMapFile, true) || mapFileTimestamp < mapFileTimestamp_)
                {
                    // if we have a different file, or the file has changed, need to rebuild the map.
                    LEDeviceUpgradeMap.Clear();

                    XmlDocument doc = new XmlDocument();
                    doc.Load(upgradeMapFile);
                    // Every child node of the root is treated as a device type and must be an
                    // element carrying LE and Native attributes. Otherwise the attribute lookup
                    // yields null, .Value throws, and the catch below empties the whole map.
                    foreach (XmlNode deviceTypeNode in doc.DocumentElement.ChildNodes)
                    {
                        LEDeviceUpgradeInfo info = new LEDeviceUpgradeInfo(deviceTypeNode.Attributes["LE"].Value,
                            deviceTypeNode.Attributes["Native"].Value);
                        // Each child of a device-type node becomes a label pair, under the same
                        // attribute requirement.
                        foreach (XmlNode labelNode in deviceTypeNode.ChildNodes)
                            info.Labels.Add(new LEDeviceLableInfo(labelNode.Attributes["LE"].Value, labelNode.Attributes["Native"].Value));

                        LEDeviceUpgradeMap.Add(info);
                    }

                    // update cache.
                    mapFileTimestamp = mapFileTimestamp_;
                    mapFileName = upgradeMapFile;
                }

            }
            catch (Exception)
            {
                // A map that was only partly built before the failure is discarded rather than
                // returned.
                LEDeviceUpgradeMap.Clear();
                mapFileName = string.Empty;
            }

            return LEDeviceUpgradeMap;
        }

        // determine if a device type is a LE device type.
        public static bool IsLEDeviceType(string deviceTypeDisplayName)
        {
            // Always reads the default map file, not a file passed to Start. The match is exact,
            // case-sensitive equality with LEDeviceType.
            ArrayList theMap = GetLEDeviceUpgradeMap();
            foreach (LEDeviceUpgradeInfo info in theMap)
                if (deviceTypeDisplayName == info.LEDeviceType)
                    return true;

            return false;
        }

    }

    #endregion

    #region LEDeviceUpgrader

    /// <summary>
    /// Callers receive only the interface, because the concrete upgrader is internal.
    /// </summary>
    public class LEDeviceUpgraderFactory
    {
        public static ILEDeviceUpgrader GetLEDeviceUpgrader()
        {
            return new LEDeviceUpgrader();
        }

    }

    public interface ILEDeviceUpgrader
    {
        event UpgradeFinishedHandler UpgradeFinished;
        event UpgradeProgressHandler UpgradeProgress;

        /// <summary>
        /// Uses the default map file.
        /// </summary>
        void Start(string userName, int[] deviceIDs);
        // with specified upgrade info XML file.
        void Start(string userName, int[] deviceIDs, string upgradeInfoFile);

        void Cancel();
    }

    /// <summary>
    /// Each instance keeps the arguments of its latest Start in fields that the worker thread
    /// reads.
    /// </summary>
    internal class LEDeviceUpgrader : ILEDeviceUpgrader
    {
        private const string SYSTEMLOG_SOURCE = "LE Device Upgrade";

        /// <summary>
        /// The add and remove accessors are synchronized on the instance, so subscriptions made
        /// from different threads do not overwrite each other's change to the backing delegate.
        /// </summary>
        public event UpgradeFinishedHandler UpgradeFinished
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                progressFinished += value;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                progressFinished -= value;
            }
        }

        public event UpgradeProgressHandler UpgradeProgress
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                progressStatus += value;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                progressStatus -= value;
            }
        }

        // --- private ---

        private string user = string.Empty;

        /// <summary>
        /// Backing delegates for the two events, invoked directly from the worker thread.
        /// </summary>
        private UpgradeFinishedHandler progressFinished;
        private UpgradeProgressHandler progressStatus;

        private Thread upgradeThread;
        /// <summary>
        /// Set by Cancel and read before each device. Only the constructor clears it, so after one
        /// Cancel every later Start on this instance stops before its first device.
        /// </summary>
        private bool cancelled;

        /// <summary>
        /// null selects the default map file.
        /// </summary>
        private string upgradeInfoFilePath = null;
        private int[] upgradeDeviceIDs;

        /// <summary>
        /// Open only while upgradeThreadMain runs. showProgressMessage checks it for null, but
        /// upgradeDevices writes to it directly and relies on it being open.
        /// </summary>
        private StreamWriter logFile;

        public LEDeviceUpgrader()
        {
            cancelled = false;

            logFile = null;
        }

        public void Start(string userName, int[] deviceIDs)
        {
            Start(userName, deviceIDs, null);
        }

        /// <summary>
        /// Stores the arguments, then runs upgradeThreadMain on a new thread and joins it. The call
        /// therefore returns only after the upgrade, the service restart and UpgradeFinished have
        /// all run. A null deviceIDs makes upgradeDevices throw on Length, and that exception is
        /// reported as a progress message.
        /// </summary>
        public void Start(string userName, int[] deviceIDs, string upgradeInfoFile)
        {
            upgradeInfoFilePath = upgradeInfoFile;
            upgradeDeviceIDs = deviceIDs;
            user = userName;
            upgradeThread = new Thread(new ThreadStart(upgradeThreadMain));
            upgradeThread.Start();
            upgradeThread.Join();
        }

        /// <summary>
        /// Takes effect only at the top of the next device iteration, so the device in progress
        /// completes. Because Start blocks, the call must come from another thread or from a
        /// progress handler.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
        }

        /// <summary>
        /// Sends the message to subscribers first, then to the log if the log is open.
        /// </summary>
        private void showProgressMessage(string msg)
        {
            if (null != progressStatus)
                progressStatus(this, msg);

            if (null != logFile)
                logFile.WriteLine(msg);
        }

        /// <summary>
        /// Converts an ExecuteScalar result to int through its string form. Example: "42" gives 42;
        /// DBNull.Value gives an empty string, which fails to parse and yields valueForNull, just
        /// as null (no row) does.
        /// </summary>
        private int dbScalar2Int(object scalar, int valueForNull)
        {
            if (null == scalar)
                return valueForNull;
            else
            {
                try
                {
                    return Int32.Parse(scalar.ToString());
                }
                catch (Exception)
                {
                    return valueForNull;
                }
            }
        }

        /// <summary>
        /// Binds the values as positional parameters in order, matching the ? markers by position.
        /// Parameters are cleared before and after, even when the query throws, so the shared
        /// command carries nothing into the next statement.
        /// </summary>
        private static object dbExecuteScalar(OleDbCommand cmd, params string[] values)
        {
            cmd.Parameters.Clear();
            foreach (string value in values)
                cmd.Parameters.AddWithValue("?", value);
            try
            {
                return cmd.ExecuteScalar();
            }
            finally
            {
                cmd.Parameters.Clear();
            }
        }

        /// <summary>
        /// Most per-device problems skip that device with a message. Any other exception ends the
        /// whole loop and is reported, and the finally block then rolls back an open transaction
        /// and closes both connections.
        /// </summary>
        private void upgradeDevices()
        {
            OleDbConnection con = null, conNOM = null;
            OleDbCommand cmdIONNetwork, cmdIONData;
            OleDbTransaction transAction = null;

            IProductInfo Product = new ProductInfoClass();
            ProductDirectories dir = new ProductDirectoriesClass();

            Object resultObj;

            try
            {
                logFile.WriteLine("Connect to database IONNetwork.");
                conNOM = new OleDbConnection(Product.NOMConnectionString);
                conNOM.Open();

                logFile.WriteLine("Connect to databse IONData.");
                con = new OleDbConnection(Product.IONConnectionString);
                con.Open();

                // One reusable command per connection; each statement below overwrites its
                // CommandText.
                cmdIONNetwork = new OleDbCommand();
                cmdIONNetwork.CommandType = CommandType.Text;
                cmdIONNetwork.Connection = conNOM;

                cmdIONData = new OleDbCommand();
                cmdIONData.CommandType = CommandType.Text;
                cmdIONData.Connection = con;

                // Type IDs are resolved once for all map entries before any device is processed.
                ArrayList upgradeMap = LEDeviceUpgradeInfo.GetLEDeviceUpgradeMap(upgradeInfoFilePath);
                foreach (LEDeviceUpgradeInfo info in upgradeMap)
                {
                    // get ids for device types.
                    cmdIONNetwork.CommandText = "select ID from devicetype where displayname = ?";
                    info.LEDeviceTypeID = dbScalar2Int(dbExecuteScalar(cmdIONNetwork, info.LEDeviceType), 0);

                    cmdIONNetwork.CommandText = "select ID from devicetype where displayname = ?";
                    info.NativeDeviceTypeID = dbScalar2Int(dbExecuteScalar(cmdIONNetwork, info.NativeDeviceType), 0);
                }

                // Each device ID is handled on its own; a skip moves on to the next ID.
                for (int i = 0; i < upgradeDeviceIDs.Length; ++i)
                {
                    if (cancelled)
                    {
                        showProgressMessage("Upgrade cancelled by user.");
                        break;
                    }

                    // -1 marks a device that is missing or whose type value cannot be read.
                    cmdIONNetwork.CommandText = "select DeviceTypeID from Device where ID=" + upgradeDeviceIDs[i];
                    int deviceType = dbScalar2Int(cmdIONNetwork.ExecuteScalar(), -1);
                    if (-1 == deviceType)
                    {
                        showProgressMessage("Device [" + upgradeDeviceIDs[i] + "] not found, skipped in upgrade.");
                        continue;
                    }

                    cmdIONNetwork.CommandText = "select Name from Device where ID=" + upgradeDeviceIDs[i];
                    resultObj = cmdIONNetwork.ExecuteScalar();
                    // A null or non-string Name also skips the device.
                    string DeviceName = resultObj as string;
                    if (null == DeviceName)
                    {
                        showProgressMessage("Device [" + upgradeDeviceIDs[i] + "] not found, skipped in upgrade.");
                        continue;
                    }

                    logFile.WriteLine();
                    showProgressMessage("Upgrading device " + DeviceName);

                    // delete cached tree
                    try
                    {
                        // The tree file is named after the device under the user folder's trees
                        // directory. If it cannot be deleted, the device is skipped before any
                        // database change.
                        string treefile = dir.User + "\\trees\\" + DeviceName;
                        if (File.Exists(treefile))
                        {
                            logFile.WriteLine("Delete cached tree file: {0}", treefile);
                            File.Delete(treefile);
                        }

                    }
                    catch (Exception ex)
                    {
                        showProgressMessage("Can't delete cached tree file for device: " + DeviceName);
                        logFile.WriteLine(ex.Message);
                        continue;
                    }

                    // update quantity ID in DataLog, DateLogStamp
                    cmdIONNetwork.CommandText = "select SourceID from SRC_Source where Name=?";
                    // SourceId, from the first connection, is used later for
                    // IAS_MeasurementAddress; LESourceId, from the second, is used for the datalog
                    // and recorder rows. Both must exist before anything is changed.
                    int SourceId = dbScalar2Int(dbExecuteScalar(cmdIONNetwork, DeviceName), -1);
                    if (-1 == SourceId)
                    {
                        showProgressMessage("source ID not found in database IONNetwork, upgrade skipped for device: " + DeviceName);
                        continue;
                    }
                    cmdIONData.CommandText = "select ID from source where name=?";
                    int LESourceId = dbScalar2Int(dbExecuteScalar(cmdIONData, DeviceName), -1);
                    if (-1 == LESourceId)
                    {
                        showProgressMessage("source ID not found in database IONData, upgrade skipped for device: " + DeviceName);
                        continue;
                    }

                    LEDeviceUpgradeInfo thisDeviceUpgradeInfo = null;
                    // Picks the first map entry whose source type ID equals the device's type and
                    // whose replacement type was found. A device whose type has no such entry is
                    // skipped as an incomplete definition.
                    foreach (LEDeviceUpgradeInfo info in upgradeMap)
                        if (info.LEDeviceTypeID == deviceType && info.NativeDeviceTypeID != 0)
                        {
                            thisDeviceUpgradeInfo = info;
                            break;
                        }
                    if (null == thisDeviceUpgradeInfo)
                    {
                        showProgressMessage("Incomplete upgrade definition, upgrade skipped for device: " + DeviceName);
                        continue;
                    }

                    logFile.WriteLine("Update quantity ID for labels.");
                    // Label remapping and the recorder deletions share one transaction on the
                    // second connection. transAction is set to null after the commit, so the
                    // finally block rolls back only a transaction that never committed. The
                    // statements on the first connection after it are outside this transaction.
                    transAction = con.BeginTransaction();
                    cmdIONData.Transaction = transAction;
                    foreach (LEDeviceUpgradeInfo.LEDeviceLableInfo label in thisDeviceUpgradeInfo.Labels)
                    {
                        int LEQuantityID = -1, NativeQuantityID = -1;

                        logFile.WriteLine();
                        logFile.WriteLine("LE label[{0}] --> native label[{1}].", label.LELabel, label.NativeLabel);

                        // Resolves a label to a quantity ID. If exactly one defaultlabelquantity
                        // row has the label, its quantityID is used; otherwise the quantity whose
                        // name equals the label is used. The label is bound three times, once per
                        // ? marker. Example: a label with two defaultlabelquantity rows falls
                        // through to the quantity-name lookup, and no match gives NULL, which
                        // becomes -1.
                        cmdIONData.CommandText = "select case (select count(*) from defaultlabelquantity where label = ?) when 1 then (select quantityID from defaultlabelquantity where label = ?) else (select ID from quantity where name = ?) end";
                        LEQuantityID = dbScalar2Int(dbExecuteScalar(cmdIONData, label.LELabel, label.LELabel, label.LELabel), -1);
                        logFile.WriteLine("LE quantity = {0}.", LEQuantityID);
                        // A source label with no quantity is passed over.
                        if (-1 == LEQuantityID)
                            continue;

                        cmdIONData.CommandText = "select case (select count(*) from defaultlabelquantity where label = ?) when 1 then (select quantityID from defaultlabelquantity where label = ?) else (select ID from quantity where name = ?) end";
                        NativeQuantityID = dbScalar2Int(dbExecuteScalar(cmdIONData, label.NativeLabel, label.NativeLabel, label.NativeLabel), -1);
                        logFile.WriteLine("Native quantity = {0}.", NativeQuantityID);
                        if (LEQuantityID == NativeQuantityID)  // already the same, no update needed.
                            continue;

                        // The native label has no quantity. An inserted defaultlabelquantity row
                        // maps it to the source label's quantity, so both labels then resolve to
                        // the same ID. Its parameter is added after CommandText is set.
                        if (-1 == NativeQuantityID)
                        {
                            cmdIONData.CommandText = string.Format("insert defaultlabelquantity(label,PhaseLabelTypeID,quantityid) values(?, null, {0})", LEQuantityID);
                            cmdIONData.Parameters.AddWithValue("?", label.NativeLabel);
                            logFile.WriteLine("Map native label to LE quantity.");
                        }
                        else
                        {
                            // Both quantities are known and differ, so this source's datalog rows
                            // move to the native quantity. Example: LEQuantityID 12,
                            // NativeQuantityID 30 and LESourceId 5 turn source 5's rows stamped 12
                            // into 30.
                            cmdIONData.CommandText = "update datalog set quantityid=" + NativeQuantityID.ToString() + " from datalog d join datalogstamp ds on d.datalogstampid = ds.id where ds.sourceid=" + LESourceId + " and quantityid=" + LEQuantityID;
                            logFile.WriteLine("Update LE quantity in datalog table to native quantity.");
                        }

                        cmdIONData.ExecuteNonQuery();
                        // Removes the insert's label parameter; the update adds none.
                        cmdIONData.Parameters.Clear();
                    }

                    logFile.WriteLine("delete records in recorderstate table.");
                    // recorderstate and channel rows are deleted before recorder rows because
                    // these deletes find their rows through a join on recorder by source ID.
                    cmdIONData.CommandText = "delete from recorderstate from recorderstate rs join recorder r on rs.recorderID=r.ID where r.sourceid=" + LESourceId;
                    cmdIONData.ExecuteNonQuery();
                    logFile.WriteLine("delete reocrds in channel table.");
                    cmdIONData.CommandText = "delete from channel from channel c join recorder r on c.recorderID=r.ID where r.sourceID=" + LESourceId;
                    cmdIONData.ExecuteNonQuery();
                    logFile.WriteLine("delete records in recorder table.");
                    cmdIONData.CommandText = "delete from recorder where sourceID=" + LESourceId;
                    cmdIONData.ExecuteNonQuery();
                    transAction.Commit();
                    transAction = null;
                    
                    logFile.WriteLine("delete reocrds in IAS_MeasurementAddress table.");
                    // Runs on the first connection after the commit, outside the transaction.
                    cmdIONNetwork.CommandText = "delete from IAS_MeasurementAddress where sourceid=" + SourceId;
                    cmdIONNetwork.ExecuteNonQuery();

                    // Only changes the type when it differs. An entityclassid of 1 or 2 takes the
                    // new type's SerialEntityClassID or EthernetEntityClassID, keeping 1 or 2 when
                    // that column is null. Any other value stays unchanged.
                    if (thisDeviceUpgradeInfo.NativeDeviceTypeID != deviceType)
                    {
                        StringBuilder sqlUpdateDeviceType = new StringBuilder();
                        sqlUpdateDeviceType.AppendFormat("update Device set DeviceTypeID={0}", thisDeviceUpgradeInfo.NativeDeviceTypeID);
                        sqlUpdateDeviceType.Append(",entityclassid=case entityclassid");
                        sqlUpdateDeviceType.AppendFormat(" when 1 then (select case when SerialEntityClassID is null then 1 else SerialEntityClassID end from devicetype where ID={0})", thisDeviceUpgradeInfo.NativeDeviceTypeID);
                        sqlUpdateDeviceType.AppendFormat(" when 2 then (select case when EthernetEntityClassID is null then 2 else EthernetEntityClassID end from devicetype where ID={0})", thisDeviceUpgradeInfo.NativeDeviceTypeID);
                        sqlUpdateDeviceType.AppendFormat(" else entityclassid end where ID={0}", upgradeDeviceIDs[i]);

                        cmdIONNetwork.CommandText = sqlUpdateDeviceType.ToString();
                        cmdIONNetwork.ExecuteNonQuery();
                    }

                    logFile.WriteLine("LE Deivce [" + DeviceName + "] upgraded by user " + user);
                }  // end device loop.

                logFile.WriteLine();
                logFile.WriteLine("Upgrade finished.");
            }
            catch (Exception ex)
            {
                // Devices committed before the exception remain upgraded.
                showProgressMessage(ex.Message);
            }
            finally
            {
                // Non-null only when an exception came between BeginTransaction and Commit.
                if (null != transAction)
                    transAction.Rollback();

                if (null != con)
                    con.Close();

                if (null != conNOM)
                    conNOM.Close();
            }
        }

        /// <summary>
        /// The listed services are stopped in this order and restarted in reverse.
        /// </summary>
        private void upgradeThreadMain()
        {
            // Stop services.
            // Do upgrade.
            // Start service again.

            string[] ionServices = 
            {
                "PMLLogServer",
                "PMLDDE", 
                "PMLQueryServer", 
                "PMLION", 
                "PMLVIP",
                "PMLSS",
                "PMLNetman",
            };

            ProductDirectories dir = new ProductDirectoriesClass();

            try
            {
                // Opened in append mode before any service is stopped. If opening fails, no
                // service is touched and UpgradeFinished still fires.
                string logFileName = dir.Location + "\\SetupLogs\\LEUpgrade.log";
                logFile = new StreamWriter(logFileName, true);

                logFile.WriteLine();
                logFile.WriteLine();
                logFile.WriteLine("--- Upgrade LE devices {0:G}---", DateTime.Now);
                logFile.WriteLine();
                logFile.WriteLine();

                // Holds only the services this method stopped, so the restart leaves alone any
                // that were already stopped.
                ArrayList stoppedServices = new ArrayList();

                // Stop services one by one.

                TimeSpan timeout = new TimeSpan(0, 0, 30);

                showProgressMessage("Stopping ION Enterprise services...");
                // "." is the local machine. One controller is reused by changing ServiceName.
                ServiceController controller = new ServiceController();
                controller.MachineName = ".";
                for (int i = 0; i < ionServices.Length; ++i)
                {
                    // A service that is not installed or does not stop in time is reported and
                    // passed over, so the upgrade runs and the stopped ones are restarted.
                    try
                    {
                        controller.ServiceName = ionServices[i];
                        // Only running services are stopped. WaitForStatus throws after 30
                        // seconds, which the catch below reports, and that service is not
                        // recorded.
                        if (controller.Status == ServiceControllerStatus.Running)
                        {
                            controller.Stop();
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            // A service is recorded only once it is confirmed stopped.
                            if (controller.Status == ServiceControllerStatus.Stopped)
                            {
                                stoppedServices.Add(ionServices[i]);
                                logFile.WriteLine("Stopped service {0}", ionServices[i]);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        showProgressMessage(ex.Message);
                    }
                }

                // now upgrade.
                upgradeDevices();

                // Start service again.
                showProgressMessage("Restarting ION Enterprise services...");
                // Restarts run in the reverse of the stop order.
                controller.MachineName = ".";
                for (int i = ionServices.Length - 1; i >= 0; --i)
                {
                    // Services not stopped here are left as they are.
                    if (stoppedServices.Contains(ionServices[i]))
                    {
                        controller.ServiceName = ionServices[i];
                        if (controller.Status == ServiceControllerStatus.Stopped)
                        {
                            // A start that fails or times out is not caught inside this loop. The
                            // exception reaches the outer catch, and the services later in this
                            // loop are not restarted.
                            controller.Start();
                            controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            logFile.WriteLine("Started service {0}", ionServices[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports the error through showProgressMessage and then writes it to the log as
                // well.
                showProgressMessage(ex.Message);
                if (null != logFile)
                    logFile.WriteLine(ex.Message);
            }
            finally
            {
                if (null != logFile)
                {
                    // Disposing flushes and closes the log. Setting it to null makes later
                    // showProgressMessage calls skip it.
                    logFile.Dispose();
                    logFile = null;
                }


                // Fires on the worker thread in every outcome, after the log has been closed.
                if (null != progressFinished)
                    progressFinished(this);
            }
        }
    }
    #endregion
}
