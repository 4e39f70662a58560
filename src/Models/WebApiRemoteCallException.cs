using System;
using System.Runtime.Serialization;
using Abp;
using Abp.Web.Models;

namespace XeroOAuth.Models
{
    /// <summary>
    /// Defines custom exception type for Web API remote calls.
    /// </summary>
    [Serializable]
    public class WebApiRemoteCallException : AbpException
    {
        /// <summary>
        /// Error info.
        /// </summary>
        public ErrorInfo ErrorInfo { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public WebApiRemoteCallException()
        {

        }

        /// <summary>
        /// Constructor for serializing.
        /// </summary>
        public WebApiRemoteCallException(SerializationInfo serializationInfo, StreamingContext context): base(serializationInfo, context)
        {

        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public WebApiRemoteCallException(ErrorInfo errorInfo)
            : base(errorInfo.Message)
        {
            // Only this constructor sets ErrorInfo; the other two leave it null. A null errorInfo
            // fails when its Message is read for the base message, before this line runs.
            ErrorInfo = errorInfo;
        }
    }
}
