/*
 * Converts a recovery image for a chosen processor family. It unpacks the image, swaps its ramdisk
 * for a prebuilt one from the bin folder, keeps the original file-context file and repacks the
 * result to the output path. All work happens under a tmpRecoveryPort folder in the application
 * base directory, which is cleared at the start and on each exit path. Unpacking, repacking and
 * deleting run on worker threads while the calling thread pumps Windows messages with
 * Application.DoEvents until each thread ends. This keeps the window responsive, but the steps
 * still run strictly one after another.
 */
using System;

namespace RecoveryConverterModule
{
    public class RecoveryConverter
    {
        /// <summary>
        /// Supplied by the caller; every message written through it is prefixed with LogLineHead.
        /// </summary>
        AMLogger.Logger LogInstance;

        string LogLineHead = "[RECOVERY_CONVERTER] : ";

        /// <summary>
        /// Folder that holds the prebuilt ramdisk archives chosen by processor type.
        /// </summary>
        string bin = AppDomain.CurrentDomain.BaseDirectory + @"bin\";
        public RecoveryConverter(AMLogger.Logger logInstance)
        {
            LogInstance = logInstance;
        }

        /// <summary>
        /// Returns true only when the repack succeeds and the output file exists; every early exit removes
        /// the temporary folder first.
        /// </summary>
        public bool ConvertRecovery(string inputFile, string outputFile)
        {
            // Clears any folder left by an earlier run so the unpack and extraction start from an
            // empty tree.
            if (System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort"))
                DeleteDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort");

            if (System.IO.File.Exists(inputFile))
            {
                // ShowDialog blocks until a button handler closes the form, then the chosen code
                // is read from ProcessorType.
                DeviceSelector selector = new DeviceSelector();
                selector.ShowDialog();
                if (selector.ProcessorType == 1 || selector.ProcessorType == 2)
                {
                    if(selector.ProcessorType ==1)
                    LogInstance.Log(LogLineHead + "Converting S905W based recovery");
                    if(selector.ProcessorType == 2)
                    LogInstance.Log(LogLineHead + "Converting S905X/S912 based recovery");
                    System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort");
                    AmlUnpacker2.Unpacker AMLUnpacker = new AmlUnpacker2.Unpacker(LogInstance);
                    LogInstance.Log(LogLineHead + "Attempting recovery unpack");
                    // On failure the unpack thread only logs and shows a message box; the init.rc
                    // check below is what actually stops the conversion.
                    System.Threading.Thread unpackThread = new System.Threading.Thread(() =>
                    {
                        System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery");
                        if (!AMLUnpacker.UnpackKernel(inputFile, AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery"))
                        {
                            LogInstance.Log(LogLineHead + "AMLUnpacker: FAILED - unpack of recovery");
                            System.Windows.Forms.MessageBox.Show("Failed to unpack the recovery.\nOperation will not continue.", "Could not unpack recovery");
                        }
                    });
                    unpackThread.Start();
                    // Waiting here in a DoEvents loop keeps the message box and the form
                    // responsive, and ensures the unpacked files exist before anything reads them.
                    while (unpackThread.IsAlive)
                        System.Windows.Forms.Application.DoEvents();


                    // The presence of init.rc in the unpacked ramdisk is the test that unpacking
                    // produced a usable ramdisk. If it is missing, for example after a failed
                    // unpack, the else branch cleans up and returns false.
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\init.rc")) 
                    {

                        // Contexts
                        LogInstance.Log(LogLineHead + "Preserving contexts");
                        // Only the first context file found, checked in the order file_contexts,
                        // file_contexts.bin, plat_file_contexts, is saved one level up, because
                        // the whole ramdisk folder is deleted next. The .bin form goes through
                        // ConvertContexts rather than a plain copy. If none exists, nothing is
                        // saved and the prebuilt ramdisk keeps its own files.
                        if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\file_contexts"))
                            System.IO.File.Copy(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\file_contexts", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\file_contexts");
                        else
                            if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\file_contexts.bin"))
                            AMLUnpacker.ConvertContexts(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\file_contexts.bin", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\file_contexts.bin");
                        else
                            if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\plat_file_contexts"))
                            System.IO.File.Copy(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\plat_file_contexts", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\plat_file_contexts");


                        LogInstance.Log(LogLineHead + "Generating new ramdisk");
                        // The unpacked ramdisk is replaced entirely; the directory is recreated
                        // empty so the archive extracts into a clean folder.
                        DeleteDirectory(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk");
                        System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk");
                        // ProcessorType can only be 1 or 2 at this point because of the earlier
                        // check, so exactly one archive is extracted.
                        if (selector.ProcessorType == 1)
                            System.IO.Compression.ZipFile.ExtractToDirectory(bin + "S905w.zip", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk");
                        if (selector.ProcessorType == 2)
                            System.IO.Compression.ZipFile.ExtractToDirectory(bin + "S905x_S912.zip", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk");

                        // Revert Contexts
                        LogInstance.Log(LogLineHead + "Re-adding contexts");
                        // Restores the saved context file in the same order it was saved, so it
                        // overwrites the copy from the prebuilt ramdisk.
                        if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\file_contexts"))
                            System.IO.File.Copy(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\file_contexts", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\file_contexts", true);
                        else
                            if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\file_contexts.bin"))
                            AMLUnpacker.ConvertContexts(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\file_contexts.bin", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\file_contexts.bin");
                        else
                            if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\plat_file_contexts"))
                            System.IO.File.Copy(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\plat_file_contexts", AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery\\ramdisk\\plat_file_contexts", true);

                        // Written by the repack thread and read only after the wait loop ends, so
                        // it holds the final result when checked.
                        bool repacked = false;
                        System.Threading.Thread repackThread = new System.Threading.Thread(() =>
                        {

                            LogInstance.Log(LogLineHead + "Attempting rebuild of recovery..");
                            // RepackKernel builds outputFile from the recovery folder, which now
                            // holds the prebuilt ramdisk plus any restored context file.
                            repacked = AMLUnpacker.RepackKernel(AppDomain.CurrentDomain.BaseDirectory + "tmpRecoveryPort\\recovery", outputFile);
                        });
                        repackThread.Start();
                        while (repackThread.IsAlive)
                            System.Windows.Forms.Application.DoEvents();
                        // The temporary folder is deleted before the output check, so the result
                        // depends only on the repack and on whether outputFile was written.
                        if(System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort"))
                        DeleteDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort");
                        if (repacked && System.IO.File.Exists(outputFile))
                            return true;
                        else
                            return false;
                    }
                    else
                    {
                        // Reached when unpacking did not produce init.rc; no context handling or
                        // repack is attempted.
                        LogInstance.Log(LogLineHead + "[ERROR] : Failed to extract ramdisk");
                        if (System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort"))
                            DeleteDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort");
                        return false;
                    }
                }
                else
                {
                    // Reached when the dialog closed with ProcessorType still 0; the temporary
                    // folder is only cleaned up, never created.
                    LogInstance.Log(LogLineHead + "[ERROR] : Processor type not supported");
                    if (System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort"))
                        DeleteDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort");
                    return false;
                }
            }
            else
            {
                // When the input file is missing, the processor dialog is never shown.
                LogInstance.Log(LogLineHead + "[ERROR] : Failed to find target recovery");
                if (System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort"))
                    DeleteDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\tmpRecoveryPort");
                return false;
            }
        }

        /// <summary>
        /// Resets every file below the folder to Normal attributes first, since Directory.Delete
        /// fails on read-only files, then deletes the tree recursively. Any exception is swallowed,
        /// so a failed delete leaves the folder in place with only the log line as a trace. The
        /// caller waits, pumping messages, until the worker thread finishes.
        /// </summary>
        private void DeleteDirectory(string inputDirectory)
        {
            LogInstance.Log(LogLineHead + "Rescursive delete \"" + inputDirectory + "\"");
            System.Threading.Thread deleteThread = new System.Threading.Thread(() =>
            {
                        try
                        {
                            foreach (string file in System.IO.Directory.GetFiles(inputDirectory, "*", System.IO.SearchOption.AllDirectories))
                                System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                            System.IO.Directory.Delete(inputDirectory, true);
                        }
                        catch (Exception)
                        {
                        }
            });

            deleteThread.Start();
            while (deleteThread.IsAlive)
                System.Windows.Forms.Application.DoEvents();
        }

    }
}
