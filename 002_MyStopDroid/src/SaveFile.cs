/*
 * Appends text to a named file inside a MyStopMobile folder on the device's external storage,
 * creating the folder first when it is missing.
 */
using System;
using System.IO;

namespace MyStop.Droid
{
    public class SaveFile : ISaveFile, MyStop.Interfaces.ISaveFileManager
    {
        public void SaveText(string fileName, string content)
        {
            var externalStorage = Android.OS.Environment.ExternalStorageDirectory.ToString();
            var folder = System.IO.Path.Combine(externalStorage, "MyStopMobile");
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            var filenameAll = Path.Combine(folder, fileName);

            // AppendText creates the file when absent and otherwise writes at its end, so repeated
            // calls accumulate content instead of replacing it.
            using (System.IO.StreamWriter writer = System.IO.File.AppendText(filenameAll))
            {
                writer.Write(content);
            }
        }

    }
}
