/*
 * Describes a file as listed by the server, together with a running log of update notes.
 * AddUpdateDesc appends a note stamped with the current local time and the current FileVersion, so
 * FileVersion should be set before the note is added. Desc joins the whole log, and LastDesc joins
 * only the newest five, one per line.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALVIRIO.SCADA.FileService.Models
{
    public  class FileDataInfo
    {
        public string FileName { get; set; }
        public string FileVersion { get; set; }

        public string FilePath { get; set; }

        public bool IsDefault { get; set; }

        public  List<string>  UpdateDescList { get; set; } = new List<string>();
        public string MD5 { get; set; } 

        public void AddUpdateDesc(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                // An empty or null note is replaced by a fixed placeholder text before it is
                // logged.
                msg = "无描述";
            }
            string text = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")} 版本号:{FileVersion} 备注：{msg}";
            UpdateDescList.Add(text);
        }

        public string Desc
        {
            get
            {
                string text=string.Empty;
                if(UpdateDescList.Count > 0)
                {
                    text =string.Join(Environment.NewLine, UpdateDescList);
                }
                return text;
            }
        }

        public string LastDesc
        {
            get
            {
                string text = string.Empty;
                // Example: with 8 notes, start is 3 and notes 4 to 8 are joined. With 5 or fewer,
                // all are joined, giving an empty string when there are none.
                if (UpdateDescList.Count > 5)
                {
                    int start = UpdateDescList.Count - 5;
                    text = string.Join(Environment.NewLine, UpdateDescList.Skip(start));
                    
                }
                else
                {
                    text = string.Join(Environment.NewLine, UpdateDescList);
                }
                return text;
            }
        }
    }
}
