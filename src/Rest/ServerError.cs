/*
 * Error body returned by a server: a code, a message and a list of model errors.
 */
using System.Collections.Generic;

namespace Rest
{
    public class ServerError
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public IList<ModelError> Errors { get; set; }
    }
}
