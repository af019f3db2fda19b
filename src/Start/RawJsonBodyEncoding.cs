/*
 * Wraps the standard web encoder and changes only how requests are read. A request whose content
 * type mentions json becomes a raw byte-array message when raw is true. When raw is false, only an
 * empty JSON body is replaced, by a bodyless message. Every other read, and every write, goes to
 * the wrapped encoder. The element registers itself in the binding parameters so the transport
 * uses it, and Clone keeps the raw flag.
 */
using System;
using System.IO;
using System.ServiceModel.Channels;

namespace WCFLib.Start
{
    /// <summary>
    /// The mobile operations read their JSON body with RequestMessage.GetBody&lt;byte[]&gt;(), as
    /// they did under IIS. Mono's own web encoder keeps a JSON body as bare text, so this encoder
    /// hands a JSON body on as a raw byte[] message and everything else to the web encoder.
    /// With raw false (the REST and data services) a JSON body goes to the web encoder too, except an empty
    /// one: Mono's encoder throws on it and takes the process down, where IIS gave the operation
    /// an empty message and so a null parameter.
    /// </summary>
    public class RawJsonBodyEncodingBindingElement : MessageEncodingBindingElement
    {
        readonly WebMessageEncodingBindingElement inner = new WebMessageEncodingBindingElement();
        readonly bool raw;

        public RawJsonBodyEncodingBindingElement(bool raw = true)
        {
            this.raw = raw;
        }

        public override MessageVersion MessageVersion
        {
            get { return inner.MessageVersion; }
            set { inner.MessageVersion = value; }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new Factory(inner.CreateMessageEncoderFactory(), raw);
        }

        public override BindingElement Clone()
        {
            return new RawJsonBodyEncodingBindingElement(raw);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // The HTTP transport looks for the encoding element among the binding parameters;
            // without this it would fall back to its default encoder.
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        class Factory : MessageEncoderFactory
        {
            readonly MessageEncoder encoder;

            public Factory(MessageEncoderFactory innerFactory, bool raw)
            {
                encoder = new Encoder(innerFactory.Encoder, raw);
            }

            public override MessageEncoder Encoder { get { return encoder; } }
            public override MessageVersion MessageVersion { get { return encoder.MessageVersion; } }
        }

        class Encoder : MessageEncoder
        {
            readonly MessageEncoder inner;
            readonly bool raw;

            public Encoder(MessageEncoder inner, bool raw)
            {
                this.inner = inner;
                this.raw = raw;
            }

            public override string ContentType { get { return inner.ContentType; } }
            public override string MediaType { get { return inner.MediaType; } }
            public override MessageVersion MessageVersion { get { return inner.MessageVersion; } }

            public override bool IsContentTypeSupported(string contentType)
            {
                return inner.IsContentTypeSupported(contentType);
            }

            static bool IsJson(string contentType)
            {
                // Case-insensitive substring match: application/json and text/json; charset=utf-8
                // both count, and a null content type does not.
                return contentType != null && contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                // Non-JSON always goes to the web encoder, and with raw false so does a non-empty
                // JSON body; only raw JSON or empty JSON reach the copy below.
                if (!IsJson(contentType) || (!raw && buffer.Count > 0))
                    return inner.ReadMessage(buffer, bufferManager, contentType);
                byte[] body = new byte[buffer.Count];
                // The bytes are copied out before the pooled buffer goes back to the buffer
                // manager, which may reuse it.
                Array.Copy(buffer.Array, buffer.Offset, body, 0, buffer.Count);
                bufferManager.ReturnBuffer(buffer.Array);
                return RawMessage(body);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                if (!IsJson(contentType))
                    return inner.ReadMessage(stream, maxSizeOfHeaders, contentType);
                // The stream is copied in full because the emptiness check needs its length, which
                // the incoming stream may not offer.
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                copy.Position = 0;
                if (!raw && copy.Length > 0)
                    return inner.ReadMessage(copy, maxSizeOfHeaders, contentType);
                return RawMessage(copy.ToArray());
            }

            Message RawMessage(byte[] body)
            {
                // With raw false this is reached only for an empty JSON body, so a message with no
                // body is returned.
                if (!raw)
                    return Message.CreateMessage(MessageVersion.None, null);
                Message message = Message.CreateMessage(MessageVersion.None, null, body);
                // The Raw body-format property tells the web dispatcher the body is bytes,
                // matching GetBody<byte[]>() in the mobile operations.
                message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                return message;
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                return inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                inner.WriteMessage(message, stream);
            }
        }
    }
}
