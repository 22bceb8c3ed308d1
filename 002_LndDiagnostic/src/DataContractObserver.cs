/*
 * Streams diagnostic results into one XML document. The constructor opens a root element, each
 * OnNext serializes one result as its child, and OnCompleted or OnError closes the root and the
 * XmlWriter, then releases any thread blocked in WaitForCompletion. Callers must deliver all
 * results before the single terminal call.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;

namespace LndDiagnostic
{
    public class DataContractObserver : IObserver<DiagnosticResult>
    {
        readonly XmlWriter writer;
        readonly DataContractSerializer serializer = new DataContractSerializer(typeof (DiagnosticResult));
        readonly ManualResetEventSlim completion = new ManualResetEventSlim();

        public DataContractObserver(TextWriter textWriter)
        {
            // CloseOutput is false, so closing this writer leaves the caller's TextWriter open for
            // the caller to flush and dispose.
            writer = XmlWriter.Create(textWriter, new XmlWriterSettings
            {
                CloseOutput = false,
                Encoding = Encoding.UTF8,
                Indent = true
            });
            writer.WriteStartElement("results", "urn:www.contoso.example/acquisition/lnd-diagnostic");
        }

        public void WaitForCompletion()
        {
            completion.Wait();
        }

        public void OnCompleted()
        {
            if (writer.WriteState == WriteState.Closed)
                return;
            writer.WriteEndElement();
            writer.Close();
            completion.Set();
        }

        public void OnError(Exception error)
        {
            writer.WriteStartElement("error", "urn:www.contoso.example/acquisition/lnd-diagnostic");
            writer.WriteElementString("data", "urn:www.contoso.example/acquisition/lnd-diagnostic", error.ToString());
            writer.WriteEndElement();
            // The second end element closes the root opened in the constructor, so the document
            // stays well formed after an error.
            writer.WriteEndElement();
            writer.Close();
            completion.Set();
        }

        public void OnNext(DiagnosticResult value)
        {
            if (writer.WriteState == WriteState.Closed)
                return;
            try
            {
                serializer.WriteObject(writer, value);
            }
            catch (Exception ex)
            {
                // A writer left in error state takes no more output, so it is only closed.
                if (writer.WriteState != WriteState.Error)
                    OnError(ex);
                else
                {
                    writer.Close();
                    completion.Set();
                }
            }
        }
    }
}
