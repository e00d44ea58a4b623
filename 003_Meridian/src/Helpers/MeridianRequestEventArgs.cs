using System.ComponentModel;
using Newtonsoft.Json;

namespace Meridian.Helpers
{
    public class MeridianRequestEventArgs : AsyncCompletedEventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>The result.</value>
        public object Result { get; set; }

        /// <summary>
        /// Gets or sets the method.
        /// </summary>
        /// <value>The method.</value>
        public string Method { get; set; }

        #endregion Public Properties

        /// <summary>
        /// Initializes a new instance of the <see cref="MeridianRequestEventArgs"/> class.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="json">The json.</param>
        public MeridianRequestEventArgs(string method, string json)
            : this(method, null, false, null, json)
        {
        }

        public MeridianRequestEventArgs(string method, System.Exception error, bool cancelled, object userState, string json)
            : base(error, cancelled, userState)
        {
            this.Method = method;
            // Result is parsed only for a request that neither failed nor was cancelled; otherwise
            // it stays null and Error or Cancelled tells why. The two-argument constructor always
            // takes this path.
            if (error == null && !cancelled)
                Result = JsonConvert.DeserializeObject(json);
        }
    }
}
