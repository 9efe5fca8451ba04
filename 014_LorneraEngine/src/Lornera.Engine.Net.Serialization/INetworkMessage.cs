namespace Lornera.Engine.Net.Serialization;

/// <summary>A message that writes itself for a typed broadcast.</summary>
/// <typeparam name="T">The message type itself.</typeparam>
public interface INetworkMessage<T> where T : INetworkMessage<T>
{
    void Serialize(Writer writer);
}

/// <summary>Reads one <typeparamref name="T"/> message, usually the type's static <c>Deserialize</c>.</summary>
public delegate T NetworkMessageDeserializer<T>(Reader reader);
