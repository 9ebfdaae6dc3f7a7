using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BRADETO.Bo.DTMBO;
using Jigfdt.Fdt100;

namespace BRADETO.Tests
{
    /// <summary>Plays the FDT frame for the tests: creates the DTM, records what the DTM tells the frame, answers dialogs.</summary>
    public class TestFrame : IFdtContainer, IFdtCommunication
    {
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> States = new List<string>();
        public readonly List<string> Dialogs = new List<string>();
        public readonly List<int> Progress = new List<int>();
        public int FunctionChanges;
        public bool? Finished;
        /// <summary>
        /// This is the answer given to every user dialog unless a test changes it.
        /// </summary>
        public string DialogAnswer = "buttonOK";
        /// <summary>
        /// A manual reset event stays signalled after the first finish, so one frame serves one
        /// job.
        /// </summary>
        private readonly ManualResetEvent _Finished = new ManualResetEvent(false);

        public DeviceDtmBo Dtm { get; private set; }

        /// <summary>A new DTM that got its environment from this frame.</summary>
        public DeviceDtmBo Create()
        {
            Dtm = new DeviceDtmBo();
            ((IDtm)Dtm).Environment("BRITEBEX_TEST", this);
            return Dtm;
        }

        /// <summary>A new, initialized DTM; connected when asked.</summary>
        public DeviceDtmBo CreateInitialized(bool connect = false)
        {
            // The result of InitNew is ignored. Tests that check it call Create().InitNew()
            // themselves.
            Create().InitNew();
            if (connect)
            {
                Dtm.SetCommunication(this);
            }
            return Dtm;
        }

        /// <summary>Waits up to ten seconds for something the DTM does on another thread.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 10 s. The condition is checked once more after the loop,
            // so success at the deadline still counts.
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>The offline value of one parameter, as GetParameters hands it to the frame; null when absent.</summary>
        public string Parameter(string path)
        {
            // Names must match exactly. The value is the first child of the last child of Variant.
            return XElement.Parse(Dtm.GetParameters("")).Descendants("DtmVariable")
                .Where(v => (string)v.Element("Name") == path)
                .Select(v => v.Element("Value").Element("Variant").Elements().Last().Elements().First().Value)
                .FirstOrDefault();
        }

        public bool WaitFinished()
        {
            // Waits up to 30 s. It returns false both on a failed job and on a timeout, when
            // Finished stays null.
            _Finished.WaitOne(30000);
            return Finished == true;
        }

        public void OnFunctionChanged(string systemTag) { FunctionChanges++; }
        public void OnErrorMessage(string systemTag, string errorMessage) { lock (Messages) Messages.Add(errorMessage); }
        public void OnProgress(string systemTag, string title, int percent, bool show) { lock (Progress) Progress.Add(percent); }
        public void OnStateChanged(string systemTag, string state) { lock (States) States.Add(state); }
        public void OnParameterChanged(string systemTag) { }
        /// <summary>
        /// Finished is set before the event is signalled, so the waiter reads the new result.
        /// </summary>
        public void OnUploadFinished(string systemTag, string invokeId, bool success) { Finished = success; _Finished.Set(); }
        public void OnDownloadFinished(string systemTag, string invokeId, bool success) { Finished = success; _Finished.Set(); }

        public string UserDialog(string systemTag, string userMessageXml)
        {
            lock (Dialogs) Dialogs.Add(userMessageXml);
            return DialogAnswer;
        }
    }
}
