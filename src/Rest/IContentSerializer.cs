namespace Rest
{
    using System.Text;

    /// <summary>
    /// Converts message bodies to and from text and describes their media type and character
    /// encoding.
    /// </summary>
    public interface IContentSerializer
    {
        /// <summary>
        /// Deserializes the specified value to the specified type.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="value">The value.</param>
        /// <returns>
        /// The deserialized value.
        /// </returns>
        TResult Deserialize<TResult>(string value);

        /// <summary>
        /// Serializes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="indent">if set to <c>true</c> [indent].</param>
        /// <returns>The serialized result.</returns>
        string Serialize(object value, bool indent);

        /// <summary>
        /// Media type sent with a serialized body.
        /// </summary>
        string ContentType { get; }

        /// <summary>
        /// Media type requested for responses.
        /// </summary>
        string Accept { get; }

        /// <summary>
        /// Only Encoding is settable through this interface.
        /// </summary>
        Encoding Encoding { get; set; }

    }
}
