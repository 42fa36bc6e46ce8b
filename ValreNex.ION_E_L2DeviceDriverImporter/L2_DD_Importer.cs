using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Data.SqlClient;
using Interop.PMLProductInfo;
using System.IO;
using Microsoft.Win32;
using ManagementConsole.Business;

namespace ValreNex.ION_E_L2DeviceDriverImporter
{
    public class L2_DD_Importer
    {
        /// <summary>
        /// File that has all the information about the new device.
        /// </summary>
        XmlDocument xmlConfigFile;

        /// <summary>
        /// SQL connection to ION database to store information about the new device.
        /// </summary>
		private SqlConnection ionDb = null;

		private SqlDataReader deviceTypeEntry = null;
	
		private string connectionstr = "";

		private static StreamWriter m_writer;

        ArrayList deviceIds;

		// Query to grab existing device driver entry
		private string sqlSystemQuery = "SELECT * FROM ION_Network.dbo.DeviceType WHERE (TreeFile IS NOT NULL) AND (MapFile IS NOT NULL) AND (Type = @type)";
	
		// Query to update existing device driver entry in the database
		private string updateDeviceType = "Update ION_Network..DeviceType Set DisplayName = @displayName, TreeFile = @treeFile," +
											"MapFile = @mapFile, EthernetSupport = @ethernetSupport," +
											"TranslatorId = @translatorId, UnsolicitedTickPeriod_ms = @unsolicitedTickPeriod_ms " +
											"WHERE Type = @type";
		
		// Query to add new device driver entry to the database
		private string addDeviceType = "INSERT INTO ION_Network..DeviceType (Type, DisplayName, TreeFile, MapFile, EthernetSupport, TranslatorId, UnsolicitedTickPeriod_ms)" +
															"Values (@type, @displayName, @treeFile, @mapFile, @ethernetSupport, @translatorId, @unsolicitedTickPeriod_ms)";

		// Fall back value for unsolicited devices as we cannot currently obtain the true value from the device itself.
		private readonly int unsolicitedTicksDefault = 32000;

        public L2_DD_Importer(StreamWriter logWriter)
        {
            string xmlConfigFilePath = Directory.GetCurrentDirectory() + "\\L2_Device_Drivers_config.xml";
            xmlConfigFile = OpenConfigFile(xmlConfigFilePath);

            m_writer = logWriter;
        }

        public L2_DD_Importer(StreamWriter logWriter, string xmlFileName)
        {
            xmlConfigFile = OpenConfigFile(xmlFileName);

            m_writer = logWriter;
        }

        /// <summary>
        /// List of ids of corresponding device instances
        /// </summary>
        public ArrayList GetDeviceIds()
        {
            if (deviceIds == null)
            {
                deviceIds = FindDeviceIds();
            }
            return deviceIds;
        }

        /// <summary>
        /// Use to help decide whether the device firmware upgrade needs to be run
        /// </summary>
        public bool AreDeviceInstances()
        {
            if (deviceIds == null)
            {
                deviceIds = FindDeviceIds();
            }
            return deviceIds.Count > 0;
        }

        string getDeviceIdsFromType = "SELECT d.ID FROM Device AS d INNER JOIN DeviceType AS t ON t.ID = d.DeviceTypeID WHERE t.Type in (@type)";

        private ArrayList FindDeviceIds()
        {
            ArrayList returnList = new ArrayList();
            XmlNodeList deviceNodeList = xmlConfigFile.GetElementsByTagName("Device");
            string typeStrings = string.Empty;
            foreach (XmlElement device in deviceNodeList)
            {
                typeStrings = typeStrings + device.GetAttribute("type");
                typeStrings = typeStrings + ",";
            }
            if (typeStrings.Length == 0)
            {
                return returnList;
            }
            typeStrings = typeStrings.Substring(0, typeStrings.Length - 1);

            Open_SQL_Connection();
            string[] typeList = typeStrings.Split(',');
            string[] parameterNames = new string[typeList.Length];
            SqlCommand deviceIdsCommand = new SqlCommand();
            deviceIdsCommand.Connection = ionDb;
            for (int i = 0; i < typeList.Length; i++)
            {
                SqlParameter typeParameter = new SqlParameter();
                typeParameter.ParameterName = "@type" + i;
                typeParameter.Value = typeList[i];
                deviceIdsCommand.Parameters.Add(typeParameter);
                parameterNames[i] = typeParameter.ParameterName;
            }
            deviceIdsCommand.CommandText = getDeviceIdsFromType.Replace("@type", string.Join(",", parameterNames));

            SqlDataReader deviceReader = null;
            try
            {
                deviceReader = deviceIdsCommand.ExecuteReader();
                while (deviceReader.Read())
                {

                    returnList.Add(deviceReader.GetInt32(0));
                }
            }
            finally
            {
                if (deviceReader != null)
                {
                    deviceReader.Close();
                }
                Close_SQL_Connection();
            }
            return returnList;
        }

        public void ImportDeviceDrivers()
        {
			AddAutoDiagramSupport();
			AddDeviceTypeToNom();
		}

		/// <summary>
		/// Checks to see if the device types already exist. If so, update the old entry, otherwise add an entry into the deviceType table 
		/// </summary>
		public void AddDeviceTypeToNom()
		{
			try
			{
				Open_SQL_Connection();

                XmlNodeList deviceNodeList = xmlConfigFile.GetElementsByTagName("Device");

                foreach (XmlElement device in deviceNodeList)
                {
					string deviceTypeString = device.GetAttribute("type");
						// Read the values in the table for the specific device type
						deviceTypeEntry = GetSystemDeviceTypeTable(deviceTypeString);
						deviceTypeEntry.Read();

						// If the device already exists in the deviceType table, print what was there, update with current values.
						if (deviceTypeEntry.HasRows)
						{
							m_writer.WriteLine("Device " + deviceTypeString + " already exists in the deviceType table and will be overwritten.  The original entry was:");
							string originalEntry = "Update DeviceType Set ";
							for (int i = 0; i < deviceTypeEntry.FieldCount; i++)
							{
								originalEntry = originalEntry + deviceTypeEntry.GetName(i);
								originalEntry = originalEntry + "=";
								string fieldValue = deviceTypeEntry.GetValue(i).ToString();
								if (fieldValue != null && fieldValue != string.Empty)
								{
									originalEntry = originalEntry + "'" + fieldValue + "',";
								}
								else
								{
									originalEntry = originalEntry + "NULL,";
								}
							}
							originalEntry = originalEntry.Substring(0, originalEntry.Length - 1);
							originalEntry = originalEntry + " WHERE Type = '" + deviceTypeString + "'";
							m_writer.WriteLine(originalEntry);

							// Close the reader so that it does not interfere with the following command
							deviceTypeEntry.Close();

							AddDeviceTypeEntry(device, true);
						}
						else
						{
							// Close the reader so that it does not interfere with the following command
							deviceTypeEntry.Close();

							m_writer.WriteLine("Adding device type " + deviceTypeString + " to the database.");
							AddDeviceTypeEntry(device, false);
						}
				}
			}
			finally
			{
				if (deviceTypeEntry != null && !deviceTypeEntry.IsClosed)
				{
					deviceTypeEntry.Close();
				}
				if (ionDb != null && ionDb.State != System.Data.ConnectionState.Closed)
				{
					Close_SQL_Connection();
				}
			}

		}

        public void UpgradeDevices()
        {
            string filePath = Path.Combine(Directory.GetCurrentDirectory(), "LEUpgradeInfo.xml");
            UpgradeDevices(filePath);
		}

        public void UpgradeDevices(String filePath)
        {
            ILEDeviceUpgrader upgrader = LEDeviceUpgraderFactory.GetLEDeviceUpgrader();
            upgrader.UpgradeFinished += new UpgradeFinishedHandler(upg_UpgradeFinished);
            upgrader.UpgradeProgress += new UpgradeProgressHandler(upg_UpgradeProgress);

            ArrayList deviceIdList = GetDeviceIds();

            int arrayCount = deviceIdList.Count;
            if (arrayCount > 0)
            {
                int[] idArray = new int[arrayCount];
                deviceIdList.CopyTo(idArray);
                upgrader.Start("L2 Device Updater", idArray, filePath);
            }
        }

        private void upg_UpgradeProgress(object sender, String message)
        {
            m_writer.WriteLine(message);
        }

        private void upg_UpgradeFinished(object sender)
        {
            m_writer.WriteLine("Upgrade finished");
        }

		/// <summary>
		/// Enable auto diagram in the registry and adds a new entry for the deviceInfo to the file. If the entry already exists, the old one will be backed up and overwritten.
		/// </summary>
		public void AddAutoDiagramSupport()
		{
			RegistryKey rk = null;
			try
			{
				// Get the current version of L2 and then navigate to registry folder
				string configVersion = Read_ION_E_Version();
				string ionPath = RaldaZa.L2DeviceDriver.Helper.Helper.GetProductVersionRegPath();
				
				rk = Registry.LocalMachine.OpenSubKey(ionPath + @"\DeviceInfo", true);

				// Parse the XML file to get the information that defines the new device.
                XmlNodeList deviceNodeList = xmlConfigFile.GetElementsByTagName("Device");

                foreach (XmlElement device in deviceNodeList)
                {

					string deviceTypeString = device.GetAttribute("type");
					// Check that we actually got a type out, as it should be essential to our functioning.
					if (deviceTypeString.Length == 0)
					{
						throw new Exception("ERROR: No devices were found in the provided xml file, nothing to do.\n\r ");
					}
					else
					{
						deviceTypeString = deviceTypeString.ToLowerInvariant();
					}

					// Check to see whether the device already exists in the registry
					RegistryKey deviceRegistryKey = rk.OpenSubKey(deviceTypeString, RegistryKeyPermissionCheck.ReadWriteSubTree);

					// If the device already exists in the registry, back it up and then delete the old information.
					if (deviceRegistryKey != null)
					{
						m_writer.WriteLine("Existing registry key found for " + deviceTypeString + ".");

						// Check if a backup already exists
						RegistryKey backupKey = rk.OpenSubKey(deviceTypeString + "_bak");
						if (backupKey == null)
						{
							// Copy the original registry to the backup
							m_writer.WriteLine("Backing up existing registry key for " + deviceTypeString + ".");
							RegistryKey backupKeyLocation = rk.CreateSubKey(deviceTypeString + "_bak", RegistryKeyPermissionCheck.ReadWriteSubTree);
							BackupRegistryKey(deviceRegistryKey, backupKeyLocation);
							backupKeyLocation.Close();
						}
						else
						{
							m_writer.WriteLine("Back up registry key alreay exists for " + deviceTypeString + ".");
							backupKey.Close();
						}
						rk.DeleteSubKeyTree(deviceTypeString);
						deviceRegistryKey.Close();
					}

					//Write the new registry
					m_writer.WriteLine("Creating new registry key for " + deviceTypeString + ".");
					WriteXmlConfigToRegistry(deviceTypeString, device, rk);
				}
			}
			// Close the registry
			finally
			{
				if (rk != null)
				{
					rk.Close();
				}
			}
		}

        /// <summary>
        /// Reads in the XML file provided by argument and stores its data in a XmlDocument
        /// </summary>
        private XmlDocument OpenConfigFile(string xmlFileName)
        {
            XmlDocument xmlFile = new XmlDocument();
            xmlFile.Load(xmlFileName);
            return xmlFile;
        }

        private void Open_SQL_Connection()
        {
            // Find the location of the ION Enterprise database
            ProductInfoClass nomInfo = new ProductInfoClass();
            connectionstr = nomInfo.NOMConnectionString;
            connectionstr = connectionstr.Remove(0, connectionstr.IndexOf(';'));

            // Connect to the database
            ionDb = new SqlConnection(connectionstr);
            ionDb.Open();
        }

        private void Close_SQL_Connection()
        {
            ionDb.Dispose();
        }

        /// <summary>
        /// Find all the current device driver entries for the given type and return a reader over the result.
        /// </summary>
        private SqlDataReader GetSystemDeviceTypeTable(string deviceTypeString)
        {
            SqlCommand deviceTypeEntryCommand = new SqlCommand(sqlSystemQuery, ionDb);
            SqlParameter parameterType = new SqlParameter();
            parameterType.ParameterName = "@type";
            parameterType.Value = deviceTypeString;
            deviceTypeEntryCommand.Parameters.Add(parameterType);
            return deviceTypeEntryCommand.ExecuteReader();
        }

        private string Read_ION_E_Version()
        {
            Interop.PMLProductInfo.VersionInfoClass ionVersion = new Interop.PMLProductInfo.VersionInfoClass();
            return ionVersion.ProductVersion;
        }

		/// <summary>
		/// Update or Add new device driver to the ION_NETWORK database in the deviceType table.
		/// </summary>
		private void AddDeviceTypeEntry(XmlElement deviceRow, bool isUpdate)
		{
			try
			{
				XmlElement deviceTableRow = (XmlElement)deviceRow.GetElementsByTagName("DeviceTableEntry")[0];
				XmlAttributeCollection deviceTableAttributes = deviceTableRow.Attributes;
				string cmdString = isUpdate ? updateDeviceType : addDeviceType;

				SqlCommand sqlCmd = new SqlCommand(cmdString, ionDb);
				sqlCmd.Parameters.AddWithValue("@type", deviceTableAttributes.GetNamedItem("Type").Value);
				sqlCmd.Parameters.AddWithValue("@displayName", deviceTableAttributes.GetNamedItem("DisplayName").Value);
				sqlCmd.Parameters.AddWithValue("@treeFile", deviceTableAttributes.GetNamedItem("TreeFile").Value);
				sqlCmd.Parameters.AddWithValue("@mapFile", deviceTableAttributes.GetNamedItem("MapFile").Value);
				sqlCmd.Parameters.AddWithValue("@ethernetSupport", deviceTableAttributes.GetNamedItem("EthernetSupport").Value);
				sqlCmd.Parameters.AddWithValue("@translatorID", deviceTableAttributes.GetNamedItem("TranslatorID").Value);
				sqlCmd.Parameters.AddWithValue("@unsolicitedTickPeriod_ms", unsolicitedTicksDefault);
				sqlCmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				string added = (isUpdate) ? "updated" : "added";
				throw new Exception(
					"ERROR: The device type could not be " + added + " in the database." + ex.Message + "\n\r");
			}


		}


		/// <summary>
		/// Copies the specified key and all of its sub keys and values to a new location.
		/// </summary>
		/// <param name="source">Key to backup, must not be null.</param>
		/// <param name="destination">Key to copy values and subkeys to, must not be null.</param>
		private void BackupRegistryKey(RegistryKey source, RegistryKey destination)
		{
			// Copy all key values
			string[] valueKeys = source.GetValueNames();
			for (int i = 0; i < valueKeys.Length; ++i)
			{
				string valueName = valueKeys[i];
				object value = source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
				RegistryValueKind kind = source.GetValueKind(valueName);
				destination.SetValue(valueName, value, kind);
			}

			// Copy all sub keys
			string[] subKeys = source.GetSubKeyNames();
			for (int i = 0; i < subKeys.Length; ++i)
			{
				string subKeyName = subKeys[i];

				RegistryKey originalSubkey = source.OpenSubKey(subKeyName);

				RegistryKey CopiedSubkey = destination.CreateSubKey(subKeyName);

				BackupRegistryKey(originalSubkey, CopiedSubkey);
				originalSubkey.Close();
				CopiedSubkey.Close();
			}
		}
		/// <summary>
		/// Reads the XML and converts into useful information which is then written into the registry
		/// </summary>
		private void WriteXmlConfigToRegistry(string deviceTypeString, XmlElement currentDevice, RegistryKey deviceInfoRegistry)
		{
			RegistryKey deviceRegistryKey = deviceInfoRegistry.CreateSubKey(deviceTypeString, RegistryKeyPermissionCheck.ReadWriteSubTree);

			if (deviceRegistryKey != null)
			{
				// Read the XmlNode values to be used for the Registry
				XmlNodeList registryValues = currentDevice.GetElementsByTagName("RegistryData");
				XmlNodeList registryValuesArray = registryValues[0].SelectNodes("*");

				foreach (XmlElement registryValue in registryValuesArray)
				{
					if (registryValue.LocalName == "Key")
					{
						RegistryKey defaultFirmwareKey = deviceRegistryKey.CreateSubKey("DefaultFirmware", RegistryKeyPermissionCheck.ReadWriteSubTree);
						if (defaultFirmwareKey != null)
						{
							defaultFirmwareKey.SetValue(registryValue.GetAttribute("voltsMode"), registryValue.GetAttribute("filename"));
							defaultFirmwareKey.Close();
						}
					}

					if (registryValue.LocalName == "VoltsModeCategory")
					{
						RegistryKey templateStringsKey = deviceRegistryKey.CreateSubKey("TemplateStrings", RegistryKeyPermissionCheck.ReadWriteSubTree);
						if (templateStringsKey != null)
						{
							RegistryKey categoryKey = templateStringsKey.CreateSubKey(registryValue.GetAttribute("category"));
							if (categoryKey != null)
							{
								foreach (XmlElement stringValue in registryValue.SelectNodes("*"))
								{
									categoryKey.SetValue(stringValue.GetAttribute("string"), stringValue.GetAttribute("filename"));
								}
								categoryKey.Close();
							}
							templateStringsKey.Close();
						}
					}
				}
				deviceRegistryKey.Close();
			}
		}
    }
}
