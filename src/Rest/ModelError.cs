namespace Rest
{
    /// <summary>
    /// One error of a server error body, naming the property it concerns.
    /// </summary>
    public class ModelError
    {
        public string PropertyName { get; set; }

        public string Message { get; set; }
    }
}
