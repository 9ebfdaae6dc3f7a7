// Stand-in for the FDT frame application: reads commands, one a line, calls the DTM's FDT entry points and prints results and events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using BRADETO.Bo.DTMBO;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using Microsoft.Win32;
using uDTM.DataTypes;

namespace Frame
{
    /// <summary>A COM stream over a byte buffer, as a frame hands it to the DTM.</summary>
    public class ComStream : UCOMIStream
    {
        public MemoryStream Buffer = new MemoryStream();

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = Buffer.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            Buffer.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
        }

        /// <summary>
        /// Seek ignores plibNewPosition, so the caller gets no new position back, unlike COM
        /// IStream::Seek, which writes the new position there when the pointer is not null.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { Buffer.Seek(dlibMove, (SeekOrigin)dwOrigin); }
        public void SetSize(long libNewSize) { Buffer.SetLength(libNewSize); }
        /// <summary>
        /// CopyTo here, like Clone below, only throws NotSupportedException, whereas COM IStream
        /// defines both as working operations.
        /// </summary>
        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { }
        public void Revert() { }
        public void LockRegion(long libOffset, long cb, int dwLockType) { }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
        /// <summary>
        /// Stat fills in only the size and ignores grfStatFlag, whereas COM IStream::Stat also
        /// reports the stream type and other fields.
        /// </summary>
        public void Stat(out STATSTG pstatstg, int grfStatFlag) { pstatstg = new STATSTG { cbSize = Buffer.Length }; }
        public void Clone(out UCOMIStream ppstm) { throw new NotSupportedException(); }
    }

    /// <summary>A COM property bag, as a frame hands it to the DTM.</summary>
    public class PropertyBag : UCOMIPropertyBag
    {
        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        public void Read(string propertyName, out object value, UCOMIErrorLog errorLog)
        {
            // A missing property leaves value null and is only logged to errorLog, so the call
            // still returns normally, unlike COM IPropertyBag::Read, which reports a missing
            // property as an error result.
            if (!Properties.TryGetValue(propertyName, out value) && errorLog != null) errorLog.AddError(propertyName, "not found");
        }

        public void Write(string propertyName, ref object value) { Properties[propertyName] = value; }
    }

    public class Program : IFdtContainer, IFdtCommunication, UCOMIErrorLog
    {
        private const string ClassKey = @"CLSID\{3730de95-dd27-407a-bf85-9c5d20d9c88b}";
        private DeviceDtmBo _Dtm;
        private readonly AutoResetEvent _Finished = new AutoResetEvent(false);

        public static void Main()
        {
            new Program().Run(Console.In);
        }

        private static void Print(string text) { lock (typeof(Program)) { Console.WriteLine(text); } }

        public void OnFunctionChanged(string systemTag) { Print("event: functions changed"); }
        public void OnErrorMessage(string systemTag, string errorMessage) { Print("message: " + errorMessage); }
        public void OnProgress(string systemTag, string title, int percent, bool show) { Print(string.Format("progress: {0}% {1}", percent, title)); }
        public void OnStateChanged(string systemTag, string state) { Print("status: " + state); }
        public void OnParameterChanged(string systemTag) { Print("event: parameters changed"); }
        public void OnUploadFinished(string systemTag, string invokeId, bool success) { Print("upload finished: " + success); _Finished.Set(); }
        public void OnDownloadFinished(string systemTag, string invokeId, bool success) { Print("download finished: " + success); _Finished.Set(); }
        public void AddError(string propertyName, string description) { Print("error log: " + propertyName + " " + description); }

        /// <summary>Prints the dialog and answers with its default button.</summary>
        public string UserDialog(string systemTag, string userMessageXml)
        {
            XElement message = XElement.Parse(userMessageXml);
            string answer = (string)message.Attribute("ResultMessage") ?? "buttonOK";
            Print(string.Format("dialog: {0}: {1} -> {2}", (string)message.Attribute("Title"), string.Join(" ", message.Descendants("TextLine").Select(t => (string)t.Attribute("string"))), answer));
            return answer;
        }

        private DeviceDtmBo Create()
        {
            _Dtm = new DeviceDtmBo();
            ((IDtm)_Dtm).Environment("BRITEBEX_1", this);
            ((IDtm)_Dtm).Config("<FDTUserInformation UserLevel=\"planningEngineer\" />");
            return _Dtm;
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Print("> " + line.Trim());
                try
                {
                    if (words[0] == "quit") break;
                    Execute(words);
                }
                catch (Exception e)
                {
                    Print("failed: " + e.Message);
                }
            }
            if (_Dtm != null) _Dtm.Dispose();
        }

        private void Execute(string[] w)
        {
            string arg = w.Length > 1 ? w[1] : null;
            switch (w[0])
            {
                case "new": Print("InitNew: " + Create().InitNew()); break;
                case "info": Print(_Dtm.GetInformation()); break;
                case "language": Print("SetLanguage: " + _Dtm.SetLanguage(int.Parse(arg))); break;
                case "functions": Print(_Dtm.GetFunctions()); break;
                case "connect": Print("SetCommunication: " + _Dtm.SetCommunication(this)); break;
                case "disconnect": Print("PrepareToReleaseCommunication: " + _Dtm.PrepareToReleaseCommunication()); Print("ReleaseCommunication: " + _Dtm.ReleaseCommunication()); break;
                case "abort": _Dtm.OnAbort("channel"); Print("aborted"); break;
                case "register":
                    Registry.ClassesRoot.CreateSubKey(ClassKey + @"\Implemented Categories").Close();
                    DeviceDtmBo.ComRegister(@"HKEY_CLASSES_ROOT\" + ClassKey);
                    using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassKey + @"\Implemented Categories"))
                        Print("registered: " + string.Join(" ", key.GetSubKeyNames()));
                    break;
                case "unregister": DeviceDtmBo.ComUnregister(@"HKEY_CLASSES_ROOT\" + ClassKey); Print("unregistered"); break;
                case "upload": Print("UploadRequest: " + _Dtm.UploadRequest(Guid.NewGuid().ToString(), "")); _Finished.WaitOne(60000); break;
                case "download": Print("DownloadRequest: " + _Dtm.DownloadRequest(Guid.NewGuid().ToString(), "")); _Finished.WaitOne(60000); break;
                case "parameters": Print(_Dtm.GetParameters("")); break;
                case "set": Print("SetParameters: " + _Dtm.SetParameters("", SetValue(_Dtm.GetParameters(""), arg, w[2]))); break;
                case "compare": Print(_Dtm.OnlineCompare()); break;
                case "status": Print(_Dtm.GetDeviceStatus()); break;
                case "print": Print(_Dtm.GetDocumentation(int.Parse(arg), w.Length > 2 && w[2] == "online" ? OperationMode.Online : OperationMode.Offline) ?? "no document"); break;
                case "save": var stream = new ComStream(); _Dtm.Save(stream, true); File.WriteAllBytes(arg, stream.Buffer.ToArray()); Print("saved"); break;
                case "load": Create().Load(new ComStream { Buffer = new MemoryStream(File.ReadAllBytes(arg)) }); Print("loaded"); break;
                case "export": var exported = new ComStream(); Print("Export: " + _Dtm.Export(exported)); File.WriteAllBytes(arg, exported.Buffer.ToArray()); break;
                case "import": Print("Import: " + _Dtm.Import(new ComStream { Buffer = new MemoryStream(File.ReadAllBytes(arg)) })); break;
                case "savebag":
                    var bag = new PropertyBag();
                    _Dtm.Save(bag, true, true);
                    new XElement("Bag", bag.Properties.Select(p => new XElement("Property", new XAttribute("Name", p.Key), p.Value))).Save(arg);
                    Print("saved");
                    break;
                case "loadbag":
                    var loaded = new PropertyBag { Properties = XElement.Load(arg).Elements().ToDictionary(e => (string)e.Attribute("Name"), e => (object)e.Value) };
                    Create().Load(loaded, this);
                    Print("loaded");
                    break;
                default: Print("unknown command"); break;
            }
        }

        /// <summary>Changes one variable of a DtmVariables document, as a frame's parameter editor does.</summary>
        public static string SetValue(string dtmVariablesXml, string path, string value)
        {
            XElement document = XElement.Parse(dtmVariablesXml);
            XElement variant = document.Descendants("DtmVariable").Where(v => (string)v.Element("Name") == path).Select(v => v.Element("Value").Element("Variant")).First();
            (variant.Element("NumberData") ?? variant.Element("StringData") ?? variant.Element("TimeData")).Elements().First().Value = value;
            return document.ToString();
        }
    }
}
