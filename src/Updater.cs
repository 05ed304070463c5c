/*
 * Holds update data. UpdInfo describes a release with its full file list and the subset still
 * needed, and UpdFile gives each file's path, hash, size and compressed size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BrasaVel
{
    public class UpdFile
    {
        public string Path = "";
        public string Hash = "";
        public long Size, Gz;
    }

    public class UpdInfo
    {
        public string Version = "";
        public string Date = "";
        public string Raw = "";
        public bool Critical;
        public string Signed = "";
        public List<string> Notes = new List<string>();
        public int Rollout = 100;
        public List<UpdFile> Files = new List<UpdFile>();
        public List<UpdFile> Need = new List<UpdFile>();
        // Объём к скачиванию: сжатый вариант, если он есть, иначе полный размер.
        public long NeedBytes
        {
            // Example: needed files of 1000 bytes with Gz 400 and 500 bytes with Gz 0 give 900.
            get { return Need.Sum(f => f.Gz > 0 ? f.Gz : f.Size); }
        }
    }
}
