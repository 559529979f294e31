// A first program with the DataGate client: it connects to a DataGate server (the stand-in in
// stubs/DataGateServer), shows the server's properties, creates a library and a keyed file in it
// from an XML definition, lists the library, writes, reads, changes and deletes a few records,
// then removes what it created and closes.
//
// Usage: Example.exe PORT [USER [PASSWORD]]
using System;
using System.Data;
using System.Security;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// FilePath lies inside LibraryPath, so the library has to exist before the file can be
        /// created, and the file is removed before the library.
        /// </summary>
        const string LibraryPath = "/EXAMPLE";
        const string FilePath = "/EXAMPLE/CUSTOMER";

        // The file's definition: one record format CUSTREC with three fields, keyed by CUSTNO.
        const string Definition =
@"<fileDef xmlns='http://schema.cyrivo.com/DataGate/FileDef' fileType='physical' dupKeys='none'>
  <format xmlns='http://schema.cyrivo.com/DataGate/Format' name='CUSTREC'>
    <fields>
      <field xmlns='http://schema.cyrivo.com/DataGate/Field'>
        <fieldAttr xmlns='http://schema.cyrivo.com/DataGate/FieldTypeAttr' name='CUSTNO'>
          <fieldType><zonedField precision='5' scale='0'/></fieldType>
        </fieldAttr>
      </field>
      <field xmlns='http://schema.cyrivo.com/DataGate/Field'>
        <fieldAttr xmlns='http://schema.cyrivo.com/DataGate/FieldTypeAttr' name='NAME'>
          <fieldType><charField byteLength='20'/></fieldType>
        </fieldAttr>
      </field>
      <field xmlns='http://schema.cyrivo.com/DataGate/Field'>
        <fieldAttr xmlns='http://schema.cyrivo.com/DataGate/FieldTypeAttr' name='BALANCE'>
          <fieldType><packedField precision='9' scale='2'/></fieldType>
        </fieldAttr>
      </field>
    </fields>
    <keys>
      <keyInfo name='CUSTNO'/>
    </keys>
  </format>
</fileDef>";

        // The file's creation attributes; what is left out takes its default.
        const string CreationAttributes =
@"<fileCreateAttr xmlns='http://schema.cyrivo.com/DataGate/FileCreateAttr' maxMembers='1'/>";

        /// <summary>
        /// Returns 2 when the arguments are unusable, 1 when any step throws, and 0 after a full
        /// run. For example, "Example.exe 5000" connects to port 5000 as user EXAMPLE with an empty
        /// password.
        /// </summary>
        static int Main(string[] args)
        {
            // A missing or non-numeric first argument, such as "abc", fails TryParse and ends the
            // program before any connection is tried.
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: Example PORT [USER [PASSWORD]]");
                return 2;
            }
            string user = args.Length > 1 ? args[1] : "EXAMPLE";
            string password = args.Length > 2 ? args[2] : "";

            try
            {
                // The plain-text password is copied character by character into a SecureString for
                // the credential. An empty password gives an empty SecureString.
                var securePassword = new SecureString();
                foreach (char c in password) securePassword.AppendChar(c);
                var profile = new SourceProfile
                {
                    Server = "127.0.0.1",
                    Port = port,
                    Credential = new UserPasswordCredential(user, securePassword),
                };

                // The using block disposes the connection on every way out of it, including when a
                // step throws and the Close call below is skipped.
                using (var cn = new AdgConnection(profile))
                {
                    // Every helper below works on this one connection, so it has to be opened
                    // before any of them runs.
                    cn.Open();
                    Console.WriteLine("Connected to " + profile.Server + ":" + profile.Port + " as " + user);
                    ShowServer(cn);
                    // CreateFile is called before the try, so the finally block runs only once
                    // creation has returned without throwing.
                    CreateFile(cn);
                    try
                    {
                        ListLibrary(cn);
                        WorkWithRecords(cn);
                    }
                    finally
                    {
                        // Runs whether listing or record work throws. If RemoveFile itself throws,
                        // its exception replaces the earlier one and reaches the catch at the end
                        // of Main.
                        RemoveFile(cn);
                    }
                    cn.Close();
                    Console.WriteLine("Closed.");
                }
                return 0;
            }
            catch (Exception e)
            {
                // Writing the exception itself prints its type, message, stack trace and inner
                // exceptions, not just the message.
                Console.Error.WriteLine("Failed: " + e);
                return 1;
            }
        }

        /// <summary>
        /// Only reads values from the open connection and writes them to the console: the protocol
        /// version, the database attributes, the channel security and both code pages.
        /// </summary>
        static void ShowServer(AdgConnection cn)
        {
            Console.WriteLine("Server properties:");
            Console.WriteLine("  Protocol version:  " + cn.GetPeerVersion());
            DatabaseAttributes attrs = cn.GetDatabaseAttributes();
            Console.WriteLine("  Database:          " + attrs.Database);
            Console.WriteLine("  Server name:       " + attrs.ProxyName);
            Console.WriteLine("  Server version:    " + attrs.ProxyVersion);
            Console.WriteLine("  Operating system:  " + attrs.OperatingSystem);
            Console.WriteLine("  Hardware:          " + attrs.Hardware);
            Console.WriteLine("  Secure:            " + attrs.Secure);
            IChannelSecurity channel = cn.ChannelInfo;
            Console.WriteLine("  Channel:           encrypted " + channel.IsEncrypted + ", signed " + channel.IsSigned
                + ", authenticated " + channel.IsAuthenticated + " (" + channel.AuthenticationType + ")");
            Console.WriteLine("  Device code page:  " + cn.GetDeviceCodePageID());
            Console.WriteLine("  Alt code page:     " + cn.GetPeerAltCodePageID());
        }

        /// <summary>
        /// The library is created first because the file's path lies inside it. The file's XML
        /// definition and creation attributes are assigned before its Create call.
        /// </summary>
        static void CreateFile(AdgConnection cn)
        {
            // The directory object is needed only for the one Create call, so the using disposes
            // it straight away.
            using (IDirectory library = AdgFactory.NewDirectory(cn, LibraryPath))
                library.Create();
            Console.WriteLine("Created library " + LibraryPath);

            using (IFileObject file = AdgFactory.NewFile(cn, FilePath))
            {
                file.Definition = LoadXml(Definition);
                file.CreationAttributes = LoadXml(CreationAttributes);
                file.Create();
            }
            Console.WriteLine("Created file " + FilePath);
        }

        /// <summary>
        /// Malformed XML makes LoadXml throw an XmlException, which reaches the catch in Main.
        /// </summary>
        static XmlDocument LoadXml(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// The callback runs once for each object that Enumerate reports and prints the object's
        /// base name with its type and subtype.
        /// </summary>
        static void ListLibrary(AdgConnection cn)
        {
            Console.WriteLine("Contents of " + LibraryPath + ":");
            using (IDirectory library = AdgFactory.NewDirectory(cn, LibraryPath))
                library.Enumerate(obj => Console.WriteLine("  " + obj.Basename + "  " + obj.AdgObjectType + "/" + obj.AdgSubType));
        }

        /// <summary>
        /// One adapter and one dataset serve every step. Each read leaves its record in
        /// ds.ActiveRow, and the change and delete calls work on the record read just before them.
        /// </summary>
        static void WorkWithRecords(AdgConnection cn)
        {
            using (var adapter = new FileAdapter(cn, FilePath))
            {
                // Set before the dataset is opened, because the later steps write, change and
                // delete records.
                adapter.AccessMode = AccessMode.RWCD;
                adapter.OpenNewAdgDataSet(out AdgDataSet ds);
                // Index 0 is the only record format in Definition, CUSTREC.
                string format = ds.GetFormatName(0);

                // Write three records, out of key order.
                AddCustomer(adapter, ds, format, 3, "Carla Diaz", 310.00m);
                AddCustomer(adapter, ds, format, 1, "Anna Berg", 120.50m);
                AddCustomer(adapter, ds, format, 2, "Ben Okafor", 75.25m);
                Console.WriteLine("Wrote 3 records.");

                // The key has the single field CUSTNO, so one key part is used.
                AdgKeyTable key = ds.NewKeyTable(format);
                key.KeyPartCount = 1;

                Console.WriteLine("Read by key 2:");
                // The key value is a decimal, matching the zoned CUSTNO field with precision 5 and
                // scale 0.
                key.Row["CUSTNO"] = 2m;
                adapter.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Default, key);
                Print(ds.ActiveRow);

                Console.WriteLine("Read in key order:");
                ReadAll(adapter, ds);

                key.Row["CUSTNO"] = 1m;
                // The record is read with a write lock because ChangeCurrent then rewrites this
                // same record.
                adapter.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Write, key);
                // 99.99 fits the packed BALANCE field, which has precision 9 and scale 2.
                ds.ActiveRow["BALANCE"] = 99.99m;
                adapter.ChangeCurrent(ds);
                Console.WriteLine("Changed the balance of customer 1.");

                key.Row["CUSTNO"] = 3m;
                adapter.ReadRandomKey(ds, ReadRandomMode.Equal, LockRequest.Write, key);
                // DeleteCurrent takes no dataset. It deletes the record read on the line above,
                // customer 3.
                adapter.DeleteCurrent();
                Console.WriteLine("Deleted customer 3.");

                Console.WriteLine("Read in key order:");
                // After the change and the delete, this pass shows customer 1 with balance 99.99
                // and customer 2, and customer 3 is gone.
                ReadAll(adapter, ds);
            }
        }

        /// <summary>
        /// PrepareRow gives a row of the named format. Its fields are filled by name, and AddRecord
        /// writes the prepared row from the dataset.
        /// </summary>
        static void AddCustomer(FileAdapter adapter, AdgDataSet ds, string format, decimal number, string name, decimal balance)
        {
            DataRow row = ds.PrepareRow(format);
            row["CUSTNO"] = number;
            row["NAME"] = name;
            row["BALANCE"] = balance;
            adapter.AddRecord(ds);
        }

        /// <summary>
        /// Reading stops only when a dgException with dgEaEOF is thrown. Any other error passes on
        /// to the caller. On an empty file the First read already throws EOF, so nothing is
        /// printed.
        /// </summary>
        static void ReadAll(FileAdapter adapter, AdgDataSet ds)
        {
            try
            {
                adapter.ReadSequential(ds, ReadSequentialMode.First, LockRequest.Default);
                while (true)
                {
                    Print(ds.ActiveRow);
                    adapter.ReadSequential(ds, ReadSequentialMode.Next, LockRequest.Default);
                }
            }
            catch (dgException e) when (e.Error == dgErrorNumber.dgEaEOF)
            {
                // End of file: every record has been read.
            }
        }

        static void Print(DataRow row)
        {
            // NAME is a fixed 20-byte character field, so TrimEnd removes the trailing blanks a
            // shorter name may carry.
            Console.WriteLine("  " + row["CUSTNO"] + "  " + row["NAME"].ToString().TrimEnd() + "  " + row["BALANCE"]);
        }

        /// <summary>
        /// The file is removed before the library that contains it. Main calls this from its
        /// finally block.
        /// </summary>
        static void RemoveFile(AdgConnection cn)
        {
            using (IFileObject file = AdgFactory.NewFile(cn, FilePath))
                file.Remove();
            using (IDirectory library = AdgFactory.NewDirectory(cn, LibraryPath))
                library.Remove();
            Console.WriteLine("Removed " + FilePath + " and " + LibraryPath);
        }
    }
}
