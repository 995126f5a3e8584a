using System;

namespace CyclopsLoggerAndroid
{
    [Serializable]
    public class ActivationData
    {
        public string ActivationCode;
        public string CompanyName;
        public string CompanyAddress;
        public bool ActivationValid;
        public bool TrialMode;
        public DateTime LastCheck;
        public DateTime LastTrialDialog;

        /// <summary>
        /// Defaults to not activated and not in trial, with empty strings and both timestamps at
        /// DateTime.MinValue, earlier than any real time.
        /// </summary>
        public ActivationData()
        {
            ActivationCode = "";
            CompanyName = "";
            CompanyAddress = "";
            ActivationValid = false;
            TrialMode = false;
            LastCheck = DateTime.MinValue;
            LastTrialDialog = DateTime.MinValue;
        }
    }
}
