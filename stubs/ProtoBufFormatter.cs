// Stand-in for WebApiContrib.Formatting.ProtoBuf, which the registry does not serve: a Web API
// formatter for application/x-protobuf that hands on to protobuf-net.
using ProtoBuf.Meta;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace WebApiContrib.Formatting
{
    public class ProtoBufFormatter : MediaTypeFormatter
    {
        public ProtoBufFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/x-protobuf"));
        }

        public override bool CanReadType(Type type)
        {
            return RuntimeTypeModel.Default.CanSerialize(type);
        }

        public override bool CanWriteType(Type type)
        {
            return RuntimeTypeModel.Default.CanSerialize(type);
        }

        public override Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
        {
            return Task.FromResult(RuntimeTypeModel.Default.Deserialize(readStream, null, type));
        }

        public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
        {
            RuntimeTypeModel.Default.Serialize(writeStream, value);
            return Task.FromResult(0);
        }
    }
}
