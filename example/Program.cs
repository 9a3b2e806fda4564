/*
 * Runs the installer steps in a fixed order, because each one needs the one before: the instance
 * is installed only if it is not already registered, then started, then its data folder is looked
 * up and created, then the MDF file is moved in and attached. The tests show that an unregistered
 * instance has no data folder and that attaching fails while the instance is stopped.
 */
using System;
using System.IO;
using InstallDBHelper;

namespace Example
{
    /// <summary>
    /// The installer flow: installs the instance if it is missing, starts it, moves the MDF file into its
    /// data folder and attaches it.
    /// Usage: Example.exe configurationFile instanceName mdfFile databaseName
    /// </summary>
    public static class Program
    {
        public static int Main(String[] args)
        {
            // Fewer than four arguments throw IndexOutOfRangeException here, before any step runs.
            String configurationFile = args[0], instanceName = args[1], mdfFile = args[2], databaseName = args[3];
            var helper = new SqlDataFileHelper();
            if (SqlDataFileHelper.IsServerInstanceInstalled(instanceName))
            {
                Console.WriteLine("Instance [{0}] is installed", instanceName);
            }
            else
            {
                Console.WriteLine("Instance [{0}] installed: {1}", instanceName, helper.InstallSQLServer2008ServerInstance(configurationFile));
            }
            SqlDataFileHelper.StartSqlServerInstance(instanceName);
            Console.WriteLine("Instance [{0}] started", instanceName);
            String dataFolder = helper.GetSQLDataFolderPath(instanceName);
            Console.WriteLine("Data folder [{0}] exists: {1}", dataFolder, helper.CreateDirectoryIfDoesntExist(dataFolder));
            // Only the file name of mdfFile is kept, so a source of C:\in\Sales.mdf becomes
            // Sales.mdf inside the data folder.
            String dataFile = Path.Combine(dataFolder, Path.GetFileName(mdfFile));
            // If a file of that name is already in the data folder, it is kept and attached, and
            // mdfFile stays where it was.
            if (!helper.FileExists(dataFile))
            {
                helper.MoveFile(mdfFile, dataFile);
            }
            Console.WriteLine("MDF file is at [{0}]", dataFile);
            bool attached = helper.AttachDatabase(dataFile, databaseName, instanceName);
            Console.WriteLine("Database [{0}] attached: {1}", databaseName, attached);
            // The exit code reflects only the attach, so an install that returns false is logged
            // and the later steps still run.
            return attached ? 0 : 1;
        }
    }
}
