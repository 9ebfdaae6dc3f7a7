// Stand-in for the uDTM toolkit's common layer: logger, async operations, serializers, list, delegates.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using uDTM.Common.DataContracts;

namespace uDTM.Common
{
    /// <summary>
    /// Provides a logger that appends timestamped, level-tagged lines to one file under a lock
    /// shared by every Logger, plus async operation objects that complete once: Finish records the
    /// result or error, signals the wait handle and calls the callback, and later calls are
    /// ignored. JobManager creates a Job by reflection and registers it, BeginJob runs its Execute
    /// on a background thread, and EndJobWithResult blocks until the operation finishes, rethrows
    /// its error, then removes and disposes the job. A job's Execute must complete its operation
    /// itself, or EndJobWithResult waits forever; CancelJob only sets a flag that the work has to
    /// check with ThrowIfCancellationRequested. The XML serializer returns null or the default
    /// value when anything fails, while the data contract serializer lets exceptions through and
    /// adds, as known types, the exported parameterless classes of the uFDI and
    /// uFdiDtm.DataContracts namespaces together with their list types.
    /// </summary>
    public delegate void ErrorCallback(string errorMessage);
    public delegate void ProgressCallback(ProgressInfo progressInfo);
    public delegate void AbortCallback(AbortMessage abortMessage);

    public interface ILogger
    {
        void Info(string message);
        void Debug(string message);
        void Error(string message);
        void Exception(string message, Exception exception);
        void EnterBlockMessage(string message);
        void LeaveBlockMessage(string message);
    }

    /// <summary>Writes one line a message to "name.log" in the given folder.</summary>
    public class Logger : ILogger
    {
        private static readonly object _Lock = new object();
        private readonly string _File;

        public Logger(string name, string folder, string configFile)
        {
            Directory.CreateDirectory(folder);
            _File = Path.Combine(folder, name + ".log");
        }

        private void Write(string level, string message)
        {
            lock (_Lock)
            {
                File.AppendAllText(_File, string.Format("{0:O} {1} {2}{3}", DateTime.Now, level, message, System.Environment.NewLine));
            }
        }

        public void Info(string message) { Write("INFO", message); }
        public void Debug(string message) { Write("DEBUG", message); }
        public void Error(string message) { Write("ERROR", message); }
        public void Exception(string message, Exception exception) { Write("ERROR", message + " " + exception); }
        public void EnterBlockMessage(string message) { Write("ENTER", message); }
        public void LeaveBlockMessage(string message) { Write("LEAVE", message); }
    }

    public class AsyncOperationCancelledException : Exception
    {
        public AsyncOperationCancelledException() : base("The operation was cancelled.") { }
    }

    /// <summary>An IAsyncResult completed by whoever runs the operation.</summary>
    public class AsyncOperation : IAsyncResult
    {
        private readonly ManualResetEvent _Done = new ManualResetEvent(false);
        private AsyncCallback _Callback;

        public AsyncOperation(Guid id, AsyncCallback callback, object asyncState)
        {
            Id = id;
            _Callback = callback;
            AsyncState = asyncState;
        }

        public Guid Id { get; private set; }
        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return _Done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }
        public bool IsCancellationRequested { get; private set; }
        public object ResultValue { get; private set; }
        public Exception Error { get; private set; }

        internal void SetCallback(AsyncCallback callback, object asyncState)
        {
            _Callback = callback;
            AsyncState = asyncState;
        }

        public void Cancel() { IsCancellationRequested = true; }

        public void ThrowIfCancellationRequested()
        {
            if (IsCancellationRequested)
            {
                throw new AsyncOperationCancelledException();
            }
        }

        protected void Finish(object result, Exception error)
        {
            if (IsCompleted)
            {
                return;
            }
            ResultValue = result;
            Error = error;
            IsCompleted = true;
            _Done.Set();
            if (_Callback != null)
            {
                _Callback(this);
            }
        }

        /// <summary>Waits for completion and returns the result, or throws the operation's error.</summary>
        public object WaitResult()
        {
            _Done.WaitOne();
            if (Error != null)
            {
                throw Error;
            }
            return ResultValue;
        }
    }

    public class AsyncOperation<T> : AsyncOperation
    {
        public AsyncOperation(Guid id, AsyncCallback callback, object asyncState) : base(id, callback, asyncState) { }

        public void Complete(T result) { Finish(result, null); }
        public void Fail(Exception error) { Finish(null, error); }
    }

    /// <summary>An operation whose work is started by Execute and that completes when someone calls SetComplete.</summary>
    public class ManualAsyncOperation : AsyncOperation
    {
        private readonly Action<ManualAsyncOperation, CancellationToken> _Work;
        protected readonly ILogger _Log;

        public ManualAsyncOperation(Action<ManualAsyncOperation, CancellationToken> work, AsyncCallback callback, object asyncState, ILogger log)
            : base(Guid.NewGuid(), callback, asyncState)
        {
            _Work = work;
            _Log = log;
        }

        public virtual void Execute()
        {
            try
            {
                _Work(this, CancellationToken.None);
            }
            catch (Exception e)
            {
                SetException(e);
            }
        }

        public void SetComplete() { Finish(null, null); }
        public void SetException(Exception exception) { Finish(null, exception); }
    }

    public class ManualAsyncOperation<T> : ManualAsyncOperation
    {
        public ManualAsyncOperation(Action<ManualAsyncOperation<T>, CancellationToken> work, AsyncCallback callback, object asyncState, ILogger log)
            : base((operation, token) => work((ManualAsyncOperation<T>)operation, token), callback, asyncState, log) { }

        public T Result { get { return ResultValue is T ? (T)ResultValue : default(T); } }
        public void SetComplete(T result) { Finish(result, null); }
    }

    [CollectionDataContract]
    public class uDTMList<T> : List<T>
    {
        public uDTMList() { }
        public uDTMList(params T[] items) : base(items) { }
        public uDTMList(IEnumerable<T> items) : base(items) { }
    }

    /// <summary>XML serialization of a type.</summary>
    public static class Serializer<T>
    {
        public static string Serialize(T value, XmlSerializerNamespaces namespaces = null, Type[] extraTypes = null)
        {
            try
            {
                using (var writer = new StringWriter())
                {
                    new XmlSerializer(typeof(T), extraTypes ?? new Type[0]).Serialize(writer, value, namespaces);
                    return writer.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static T Deserialize(string xml)
        {
            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }

    /// <summary>Data contract serialization of a type; the FDI data types (and lists of them) are known types.</summary>
    public static class DataContractSerializer<T>
    {
        private static readonly List<Type> _FdiTypes = typeof(uDTMList<>).Assembly.GetExportedTypes()
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && t.GetConstructor(Type.EmptyTypes) != null
                && (t.Namespace.StartsWith("uFDI") || t.Namespace.StartsWith("uFdiDtm.DataContracts")))
            .SelectMany(t => new[] { t, typeof(uDTMList<>).MakeGenericType(t) })
            .Concat(new[] { typeof(uFDI.Infrastructure.Datatypes.ArrayValue<uFDI.Infrastructure.Datatypes.DataValue>) }).ToList();

        private static System.Runtime.Serialization.DataContractSerializer Create(IEnumerable<Type> knownTypes)
        {
            return new System.Runtime.Serialization.DataContractSerializer(typeof(T), _FdiTypes.Concat(knownTypes ?? new Type[0]));
        }

        public static string Serialize(T value, IEnumerable<Type> knownTypes = null)
        {
            using (var writer = new StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    Create(knownTypes).WriteObject(xml, value);
                }
                return writer.ToString();
            }
        }

        public static T Deserialize(string data, IEnumerable<Type> knownTypes = null)
        {
            using (var reader = XmlReader.Create(new StringReader(data)))
            {
                return (T)Create(knownTypes).ReadObject(reader);
            }
        }
    }

    public static class EnumUtility
    {
        public static string GetEnumDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }
}

namespace uDTM.Common.DataContracts
{
    public class ProgressInfo
    {
        public ProgressInfo(int percent) { Percent = percent; }
        public ProgressInfo(int percent, Guid transactionId) { Percent = percent; TransactionId = transactionId; }
        public int Percent { get; private set; }
        public Guid TransactionId { get; private set; }
        public string Message { get; set; }
    }

    public class AbortMessage
    {
        public AbortMessage(string message) { Message = message; }
        public string Message { get; private set; }
    }
}

namespace uDTM.Common.JobManager
{
    public interface IJobManager
    {
        Job CreateJob(Type jobType, object[] arguments);
        IAsyncResult BeginJob(Guid jobId, AsyncCallback callback, object asyncState);
        object EndJobWithResult(Guid jobId);
        void CancelJob(Guid jobId);
    }

    /// <summary>One device operation; Execute completes _AsyncResult.</summary>
    public abstract class Job : IDisposable
    {
        protected AsyncOperation<object> _AsyncResult;

        protected Job(IJobManager jobManager)
        {
            JobId = Guid.NewGuid();
            _AsyncResult = new AsyncOperation<object>(JobId, null, null);
        }

        public Guid JobId { get; private set; }
        internal AsyncOperation<object> Operation { get { return _AsyncResult; } }

        protected abstract void Execute();

        internal void Run()
        {
            try
            {
                Execute();
            }
            catch (Exception e)
            {
                _AsyncResult.Fail(e);
            }
        }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool isDisposed) { }
    }

    public class JobManager : IJobManager
    {
        private readonly Dictionary<Guid, Job> _Jobs = new Dictionary<Guid, Job>();

        public Job CreateJob(Type jobType, object[] arguments)
        {
            var job = (Job)Activator.CreateInstance(jobType, arguments);
            lock (_Jobs) { _Jobs[job.JobId] = job; }
            return job;
        }

        private Job Find(Guid jobId)
        {
            lock (_Jobs) { return _Jobs[jobId]; }
        }

        public IAsyncResult BeginJob(Guid jobId, AsyncCallback callback, object asyncState)
        {
            Job job = Find(jobId);
            job.Operation.SetCallback(callback, asyncState);
            new Thread(job.Run) { IsBackground = true }.Start();
            return job.Operation;
        }

        public object EndJobWithResult(Guid jobId)
        {
            Job job = Find(jobId);
            try
            {
                return job.Operation.WaitResult();
            }
            finally
            {
                lock (_Jobs) { _Jobs.Remove(jobId); }
                job.Dispose();
            }
        }

        public void CancelJob(Guid jobId)
        {
            Job job;
            lock (_Jobs) { _Jobs.TryGetValue(jobId, out job); }
            if (job != null)
            {
                job.Operation.Cancel();
            }
        }
    }
}
