/*
 * Appends timestamped trace text to a log file and rotates that file by size. Start opens the file
 * in append mode, writes a BEGIN banner and subscribes OnTrace to the optional listener's MyTrace
 * event. Stop unsubscribes, clears the running flag and closes the file with an END banner.
 * OnTrace writes under a lock shared with Stop. Once the file passes the limit, OnTrace renames it
 * with a timestamp suffix, prunes the oldest rotated copy and reopens a fresh file.
 */
using System;
using System.IO;

namespace Belvofen.Nornerex.FenriZo
{
    class SrvDebugToFile : ISrvBase
    {
        /// <summary>
        /// OnTrace reads this outside the lock and again inside it, so a Stop that lands while a
        /// caller waits for the lock is honoured.
        /// </summary>
        private bool _isRuning = false;
        /// <summary>
        /// Null between CloseFile and a successful OpenFile, and OnTrace reopens the file when it
        /// finds it null.
        /// </summary>
        StreamWriter _stWriter = null;
        /// <summary>
        /// This is 20 * 1024 * 1024 = 20,971,520 bytes, checked against the file length after each
        /// write.
        /// </summary>
        private const int MAX_FILE_SIZE = 20 * 1024 * 1024; // 20MB  
        /// <summary>
        /// When this many rotated copies match the name pattern, the oldest is deleted before the
        /// next rename.
        /// </summary>
        private const int MAX_NUN_FILES = 5;
        private string _debugFile = null;
        private TraceListnerBase _mytraceListener = null;
        private readonly object _lockobj = new object(); // thread-safe  

        public SrvDebugToFile(string fileName)
        {
            _mytraceListener = null;
            _debugFile = fileName;
        }
        /// <summary>
        /// With a null listner this behaves like the first constructor, so OnTrace runs only when
        /// called directly.
        /// </summary>
        public SrvDebugToFile(TraceListnerBase listner, string fileName)
        {
            _mytraceListener = listner;
            _debugFile = fileName;
        }
        /// <summary>
        /// If the file can't be opened, this returns false without setting the running flag, so
        /// OnTrace ignores all text.
        /// </summary>
        public bool Start()
        {
            if (!OpenFile())
            {
                return false;
            }
            _isRuning = true;
            if (_mytraceListener != null)
            {
                _mytraceListener.MyTrace += new TraceListnerBase.ChangeHandlerMyTrace(OnTrace);
            }
            return true;
        }
        private bool OpenFile()
        {

            try
            {
                if (!File.Exists(_debugFile))
                {
                    FileStream fs = new FileStream(_debugFile, FileMode.CreateNew, FileAccess.Write, System.IO.FileShare.Read);
                    fs.Close();
                }
                FileInfo fi = new FileInfo(_debugFile);
                // Append mode keeps earlier sessions, and FileShare.Read lets other processes read
                // the log while it is open.
                _stWriter = new StreamWriter(fi.Open(FileMode.Append, FileAccess.Write, System.IO.FileShare.Read));
                // Each Write is flushed, so the length OnTrace reads through FileInfo includes the
                // text just written.
                _stWriter.AutoFlush = true;
                _stWriter.Write(Environment.NewLine + "********************************************************************" + Environment.NewLine);
                _stWriter.Write("    BEGIN DEBUG --> " + FormatTime(DateTime.Now));
                _stWriter.Write(Environment.NewLine + "********************************************************************" + Environment.NewLine);
                _stWriter.Flush();
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O failure, such as a bad path or denied access, is reported only as false.
                return false;

            }
        }
        public void OnTrace(string txt)
        {
            try
            {
                if (!_isRuning) return;
                if (string.IsNullOrEmpty(txt)) return;

                // The text gets a "dd-MM-yyyy HH:mm:ss - " prefix, and no newline is added, so
                // callers supply their own line breaks.
                txt = txt.Insert(0, FormatTime(DateTime.Now) + " - ");

                lock (_lockobj) // Bloqueo para evitar acceso de varios threads  
                {
                    // Parado mientras esperaba, o el fichero no se pudo reabrir tras la rotación
                    if (!_isRuning || (_stWriter == null && !OpenFile())) return;
                    _stWriter.Write(txt);

                    // Size is checked after writing, so a rotated file can exceed the limit by up
                    // to one message.
                    var fi = new FileInfo(_debugFile);
                    if (fi.Length > MAX_FILE_SIZE)
                    {
                        // Closing writes the END banner and releases the handle so the file can be
                        // moved.
                        CloseFile();
                        try
                        {
                            string baseName = Path.GetFileNameWithoutExtension(_debugFile);
                            string directory = Path.GetDirectoryName(_debugFile);
                            string extension = Path.GetExtension(_debugFile);
                            string[] files = Directory.GetFiles(directory, baseName + "_*" + extension);

                            if (files != null)
                            {
                                // The yyyyMMdd_HHmmss suffix sorts by time, so files[0] is the
                                // oldest rotated copy.
                                Array.Sort(files);
                                // Only one copy is deleted per rotation, so five existing copies
                                // become four and the rename brings the count back to five.
                                if (files.Length >= MAX_NUN_FILES)
                                {
                                    File.Delete(files[0]);
                                }
                            }

                            string destFile = Path.Combine(
                                directory,
                                baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + extension);

                            // Two rotations within the same second produce the same name, and the
                            // older copy is replaced.
                            if (File.Exists(destFile)) File.Delete(destFile);
                            File.Move(_debugFile, destFile);
                        }
                        catch (Exception)
                        {
                        }
                        // After a successful move this creates a new file. If the move failed, it
                        // appends to the same file again. If opening fails, the writer stays null
                        // and the next OnTrace retries.
                        OpenFile();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private string FormatTime(DateTime dt)
        {
            // Day-first date with a 24-hour clock, used for both the banners and the line
            // prefixes.
            return dt.ToString("dd-MM-yyyy HH:mm:ss");
        }
        public bool IsRunning()
        {
            return _isRuning;
        }
        /// <summary>
        /// The flag is cleared inside the lock, so an OnTrace waiting on it returns without
        /// writing.
        /// </summary>
        public bool Stop()
        {
            if (_mytraceListener != null)
            {
                _mytraceListener.MyTrace -= new TraceListnerBase.ChangeHandlerMyTrace(OnTrace);
            }
            lock (_lockobj)
            {
                _isRuning = false;
                return CloseFile();
            }
        }
        /// <summary>
        /// Returns true when no file is open, so a second close does nothing.
        /// </summary>
        private bool CloseFile()
        {
            try
            {
                if (_stWriter != null)
                {
                    _stWriter.Write(Environment.NewLine + "********************************************************************" + Environment.NewLine);
                    _stWriter.Write("    END DEBUG --> " + FormatTime(DateTime.Now));
                    _stWriter.Write(Environment.NewLine + "********************************************************************" + Environment.NewLine);
                    _stWriter.Flush();
                    _stWriter.Close();
                    _stWriter = null;
                }
                return true;
            }
            catch (Exception ex)
            {

                return false;
            }
        }
    }
}
