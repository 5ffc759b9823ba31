using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace MegaDownloader
{
    class FileMaster
    {
        public event dlgVideo NewVideo;
        public delegate void dlgVideo(string FileName);
        

        string mFolder;
        Hashtable mHt;
        FileSystemWatcher mWatcher;
        int mVideoNum;
        string[] mFilesList;

        
        public FileMaster()
        {
            // The path ends in a separator, so callers such as GetFileSize can append a bare file
            // name.
            mFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar + "MegaVideoDownloader" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(mFolder);
            mHt = new Hashtable();
            // Only files ending in "_tmp.flv" raise NewVideo, and only after Activate(true)
            // enables the watcher.
            mWatcher = new FileSystemWatcher(mFolder,"*_tmp.flv");            
            mWatcher.Created += new System.IO.FileSystemEventHandler(mWatcher_Created);

        }

        void mWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // FileSystemWatcher raises Created on a thread-pool thread, so NewVideo handlers do
            // not run on the UI thread.
            if (NewVideo != null)
                NewVideo(e.Name);
        }

        public void ScanFolder()
        {
                DirectoryInfo di = new DirectoryInfo(mFolder);
                FileInfo[] files = di.GetFiles("*.flv");
        }

        public void DelTmpFile()
        {
            // Deletes every "*_tmp.*" file in the folder, whatever its extension.
            string[] filelist = System.IO.Directory.GetFiles(mFolder, "*_tmp.*");
            foreach (string f in filelist)
            {
                System.IO.File.Delete(f);
            }
        }


        private string NextVideoName()
        {
            mVideoNum++;
            string video = "Video" + mVideoNum.ToString();
            return video;
        }

        public void Activate(bool act)
        {
            if (act)
            {
                mWatcher.EnableRaisingEvents = true;
            }
            else
            {
                mWatcher.EnableRaisingEvents = false;
            }
            
        }

        private void LoadFilesList()
        {
                string[] fs = Directory.GetFiles(mFolder,"*.flv");
                IComparer myComparer = new FileComparer(FileComparer.CompareBy.CreationTime);
                Array.Sort(fs, myComparer);
                // Reversed so the list runs opposite to FileComparer's creation-time order.
                Array.Reverse(fs);
                mFilesList = fs;
        }

        public void PageButtons(int StartPage, out int one, out int two, out int three, 
                                out int four, out int five, out int pnext)
        {
             // The list is reloaded only for page 1, so later pages are cut from the same
             // snapshot.
             if (StartPage == 1)
                LoadFilesList();
            double d = mFilesList.Length;
            // Page count is ceil(files / 9), e.g. 20 files gives 3 pages. Any slot past that count
            // is returned as 0.
            double max = d / 9;
            max = Math.Ceiling(max);
            int x = StartPage + 5;
            if (max >= x)
                pnext = x;
            else
                pnext = 0;
            x = StartPage + 4;
            if (max >= x)
                five = x;
            else
                five = 0;
            x = StartPage + 3;
            if (max >= x)
                four = x;
            else
                four = 0;
            x = StartPage + 2;
            if (max >= x)
                three = x;
            else
                three = 0;
            x = StartPage + 1;
            if (max >= x)
                two = x;
            else
                two = 0;
            x = StartPage + 0;
            if (max >= x)
                one = x;
            else
                one = 0;
        }

        public string GetPath()
        {
            return mFolder;
        }

        public string[] GetVideoList(int PageNumber)
        {
           
            // create list of last 9 files in memory

            int Ed, St;
            // St always works out to (PageNumber - 1) * 9. With 20 files, page 3 gives St=18,
            // Ed=19, two files. PageNumber must be between 1 and the page count, and mFilesList
            // must first be loaded by PageButtons(1, ...).
            if (mFilesList.Length < PageNumber * 9)
            {
                Ed = mFilesList.Length - 1;
                St = Ed - 8 + (PageNumber*9 -  mFilesList.Length);
            }
            else
            {
                Ed = PageNumber * 9 - 1;
                St = Ed - 8;
            }
            int cnt = Ed - St + 1;
            Console.WriteLine("Page=" + PageNumber.ToString() + " ST=" + St.ToString() + " ED=" + Ed.ToString() + " Len=" + cnt.ToString());
            string[] fret = new string[cnt];
            Array.Copy(mFilesList, St, fret, 0, cnt);
            return fret;
        }

        

        public string GetFileNameExt(string FileName,NamePart np)
        {
            // With no separator, LastIndexOf gives -1, so the name starts at 0.
            int pos = FileName.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            // Assumes a four-character extension including the dot. "/x/Video1.flv" gives name
            // "Video1" and ext ".flv". Names shorter than four characters throw.
            string name = FileName.Substring(pos, FileName.Length - pos - 4);
            string ext = FileName.Substring(FileName.Length - 4);
            string ret = "";
            if (np == NamePart.Name)
            {
                ret = name;
            }
            else if (np == NamePart.Extension)
            {
                ret = ext;
            }
            else if (np == NamePart.File)
            {
                ret = name + ext;
            }

            return ret;
        }

        public double GetFileSize(string FileName)
        {
            
            FileInfo fi = new FileInfo(mFolder + FileName);

            // FileName is relative to mFolder. Bytes are converted to MiB, e.g. 5,242,880 gives
            // 5.0.
            return fi.Length / 1024.0 / 1024.0;
        }
        
    }
}
