/*
 * Plain data holder for one logged call: its raw GET and POST data, an app state and app id, and a
 * time span kept as text. Each property simply reads or writes its backing field, with no checks
 * or conversion.
 */
using System;

namespace LorvoRia.API.Model
{
    /// <summary>
    /// 实体类
    /// </summary>
    public class LogInfo
    {
        private string getData;
        private string postData;
        private int appState;
        private int appId;
        /// <summary>
        /// Stored as a string, so no time parsing or validation is done here.
        /// </summary>
        private string timeSpan;

        public string GetData
        {
            get { return this.getData; }
            set { this.getData = value; }
        }

        public string PostData
        {
            get { return this.postData; }
            set { this.postData = value; }
        }

        public int AppState
        {
            get { return this.appState; }
            set { this.appState = value; }
        }

        public int AppId
        {
            get { return this.appId; }
            set { this.appId = value; }
        }

        public string TimeSpan
        {
            get { return this.timeSpan; }
            set { this.timeSpan = value; }
        }
    }
}
