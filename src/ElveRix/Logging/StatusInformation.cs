/*
 * Holds one status message: its kind plus optional hint, content and error text.
 */
using System;

namespace ElveRix.Logging
{
    public class StatusInformation
    {
        public StatusInformation(StatusInformationType type)
        {
            // Each constructor passes null for the strings it omits, so every instance is fully
            // set through Init.
            Init(type, null, null, null);
        }
        public StatusInformation(StatusInformationType type, string hint)
        {
            Init(type, hint, null, null);
        }
        public StatusInformation(StatusInformationType type, string hint, string content)
        {
            Init(type, hint, content, null);
        }
        public StatusInformation(StatusInformationType type, string hint, string content, string error)
        {
            Init(type, hint, content, error);
        }
        protected void Init(StatusInformationType type, string hint, string content, string error)
        {
            this.Type = type;
            this.Hint = hint;
            this.Content = content;
            this.Error = error;
        }

        /// <summary>
        /// The properties stay settable after construction, so values given to Init can be replaced
        /// later.
        /// </summary>
        public StatusInformationType Type
        {
            get;
            set;
        }

        public string Hint
        {
            get;
            set;
        }

        public string Content
        {
            get;
            set;
        }
        public string Error
        {
            get;
            set;
        }
        /// <summary>
        /// Nested enum, so outside code refers to it as StatusInformation.StatusInformationType.
        /// </summary>
        public enum StatusInformationType
        {
            Info,
            Processing,
            Alert
        }
    }
}
