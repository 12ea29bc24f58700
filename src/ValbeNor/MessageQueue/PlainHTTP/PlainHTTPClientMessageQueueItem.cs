/*
 * Serves as the base for message-queue items sent as a POST with an empty body. The data travels
 * in two headers: the bag's encrypted data and the tick time used to encrypt it.
 * DeliverMessageInternal treats a body starting with "Success" as delivered. It returns any
 * failure as an exception instead of throwing it and counts the attempt in
 * CurrentDeliveryAttempts. The DeliverMessageWithResponseInternal overloads deserialize the body
 * from XML into the requested response type. They turn any exception into a response whose
 * ResponseErrorException holds the message. The timed overload waits for each async step within a
 * limit and aborts the request on timeout.
 */
using System;
using System.IO;
using System.Net;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.CommonDotNET.Utils;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.IdVaultCore.MessageQueue;

namespace MellaTor.ValbeNor.MessageQueue.PlainHTTP
{
	[Serializable]
	public abstract class PlainHTTPClientMessageQueueItem : ClientMessageQueueItemBase
	{
		private const long httpContentLength = 0;
		protected virtual void PackParameters(HttpWebRequest request, EncryptedPropertyBag bag)
		{
			// The same tick value is passed to the bag for encryption and sent in EncryptedTime,
			// so the two headers always agree.
			long now = DateTime.Now.Ticks;
            string encryptedData = bag.GetEncryptedData(now);
			// Header names are the enum member names, "EncryptedData" and "EncryptedTime".
			request.Headers.Add(RequestParameters.EncryptedData.ToString(), encryptedData);
			request.Headers.Add(RequestParameters.EncryptedTime.ToString(), now.ToString());
		}

		protected enum RequestParameters
		{
			EncryptedData,
			EncryptedTime
		}

		public enum ResposeResult
		{
			Ok,
			Failed,
		}

		protected Exception DeliverMessageInternal(HttpWebRequest webRequest)
		{
			Exception result = null;
			try
			{
				string responsebody = GetResponseString(webRequest);
				if (GetResponseResult(responsebody) != ResposeResult.Ok)
				{
					string details = "No details.";
					// The details are cut to the first 255 characters, so a 300-character body
					// contributes only 255.
					if(!string.IsNullOrEmpty(responsebody)) details = responsebody.Substring(0, Math.Min(255, responsebody.Length));
					throw new Exception("DeliverMessage failed: " + details);
				}
			}
			catch (Exception ex)
			{
				result = ex;
				// Any exception counts as one attempt, whether from the network, from reading, or
				// from a non-"Success" body.
				CurrentDeliveryAttempts++;
			}
			return result;
		}

		protected ResponseT DeliverMessageWithResponseInternal<ResponseT>(HttpWebRequest webRequest) where ResponseT : HTTPServiceOperationResponse, new()
		{
			ResponseT result;
			try
			{
				string responsebody = GetResponseString(webRequest);
                result = Serialization.DeSerializeXML<ResponseT>(responsebody);
			}
			catch (Exception ex)
			{
				// Unlike the timed overload, this path does not add to CurrentDeliveryAttempts
				// when it catches an exception.
				result = new ResponseT { ResponseErrorException = ex.Message };
			}
			return result;
		}

		protected ResponseT DeliverMessageWithResponseInternal<ResponseT>(HttpWebRequest webRequest, int timeoutSec) where ResponseT : HTTPServiceOperationResponse, new()
		{
			ResponseT result;
			try
			{
				// do not call webRequest.Timeout...this is made to return even if the remote server also did not return AND it will not throw an exception upon such a timeout.
				string responsebody = GetResponseString(webRequest, timeoutSec);
				result = Serialization.DeSerializeXML<ResponseT>(responsebody);
			}
			catch (Exception ex)
			{
				result = new ResponseT { ResponseErrorException = ex.Message };
				CurrentDeliveryAttempts++;
			}
			return result;
		}

		protected static HttpWebRequest GetHTTPRequest(string uri)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			// The length is zero because everything the server receives travels in the headers.
			request.ContentLength = httpContentLength;
			return request;
		}

		protected static string GetResponseString(HttpWebRequest request)
		{
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				using (Stream responseStream = response.GetResponseStream())
				using (var streamreader = new StreamReader(responseStream))
				{
					return streamreader.ReadToEnd();
				}
			}
		}

		protected static string GetResponseString(HttpWebRequest request, int timeoutSec)
		{
			var asyncResult = request.BeginGetRequestStream(null, request);
			// The wait is timeoutSec times 1000 milliseconds, so 3 seconds gives 3000 ms. Its
			// return value is not used; IsCompleted decides the branch instead.
			asyncResult.AsyncWaitHandle.WaitOne(timeoutSec * 1000);
			if (asyncResult.IsCompleted)
			{
				// The request has no body, so its stream is closed at once; the response is waited
				// for within the same time limit.
				request.EndGetRequestStream(asyncResult).Close();
				var responseResult = request.BeginGetResponse(null, request);
				// The response wait uses the same limit again, so the total wait can reach twice
				// timeoutSec.
				if (responseResult.AsyncWaitHandle.WaitOne(timeoutSec * 1000))
				{
					using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(responseResult))
					using (var streamreader = new StreamReader(response.GetResponseStream()))
					{
						return streamreader.ReadToEnd();
					}
				}
				// When the response wait runs out, the request is aborted and an empty string is
				// returned in place of a body.
				request.Abort();
				return string.Empty;
			}
			else                          // if did not complete, i.e. not response by the web server within the timeout interval, then return an empty string as indication,
			{
				request.Abort();
				return string.Empty;
			}
		}

		protected static ResposeResult GetResponseResult(string postResponse)
		{
			// The prefix test ignores letter case, so "success: done" gives Ok, while an empty or
			// different body gives Failed.
			if (postResponse.StartsWith("Success", StringComparison.InvariantCultureIgnoreCase))
				return ResposeResult.Ok;
			else
				return ResposeResult.Failed;
		}





	}
}
