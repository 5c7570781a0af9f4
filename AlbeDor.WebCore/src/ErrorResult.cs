/*
 * Turns an exception and its chain of inner exceptions into a plain nested object meant for
 * returning as an error payload.
 */
using AlbeDor;
using System;
using System.Collections.Generic;

namespace AlbeDor.WebCore
{
    public class ErrorResult
    {
        public ErrorResult()
        {

        }

        public string Type { get; set; }

        public string Message { get; set; }

        public Dictionary<string, object> Datas { get; set; }

        public string StackTrace { get; set; }

        public ErrorResult Inner { get; set; }

        public void SetException(Exception exp)
        {
            this.Type = "Exception";
            this.Message = exp.Message;
            this.StackTrace = exp.StackTrace;
            // Datas stays null unless the exception carries data; its keys and values are stored
            // as strings.
            if (exp.Data != null && exp.Data.Count > 0)
            {
                Datas = new Dictionary<string, object>();
                foreach (System.Collections.DictionaryEntry x in exp.Data)
                {
                    this.Datas.Add(Convert.ToString(x.Key), Convert.ToString(x.Value));
                }
            }
            // The recursion follows InnerException, giving one nested Inner per level.
            if (exp.InnerException != null)
                (this.Inner = new ErrorResult()).SetException(exp.InnerException);
        }
    }
}
