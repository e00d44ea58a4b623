/*
 * Carries the outcome of an asynchronous API method call: the method name plus either an error, a
 * cancellation flag, or the JSON response parsed into an untyped object.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace VkApi
{
    public class VkRequestEventArgs : AsyncCompletedEventArgs
    {
        public object Result { get; set; }

        public string Method { get; set; }

        public VkRequestEventArgs(string method, string json)
            : this(method, null, false, null, json)
        {
        }

        public VkRequestEventArgs(string method, Exception error, bool cancelled, object userState, string json)
            : base(error, cancelled, userState)
        {
            Method = method;
            // On error or cancellation the JSON is not parsed and Result stays null.
            if ((error != null) || cancelled)
            {
                return;
            }
            Result = JsonConvert.DeserializeObject(json);
        }
    }
}
