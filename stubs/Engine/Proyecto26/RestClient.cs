// Stand-in for Proyecto26 RestClient: sends requests through UnityWebRequest and settles a promise on the game's loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using RSG;
using UnityEngine;
using UnityEngine.Networking;

namespace Proyecto26
{
    public class RequestHelper
    {
        public string Uri;
        public string Method = "GET";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public object Body;
        public string BodyString;
        public int? Timeout;
    }

    public class ResponseHelper
    {
        public UnityWebRequest Request { get; }
        public ResponseHelper(UnityWebRequest request) { Request = request; }
        public long StatusCode => Request.responseCode;
        public string Text => Request.downloadHandler?.text;
    }

    public class RequestException : Exception
    {
        public bool IsHttpError { get; }
        public bool IsNetworkError { get; }
        public long StatusCode { get; }
        public string Response { get; }
        public RequestException(string message, bool isHttpError, bool isNetworkError, long statusCode, string response) : base(message)
        {
            IsHttpError = isHttpError; IsNetworkError = isNetworkError; StatusCode = statusCode; Response = response;
        }
    }

    public static class RestClient
    {
        class Runner : MonoBehaviour { }
        static Runner runner;

        public static IPromise<ResponseHelper> Request(RequestHelper options)
        {
            var promise = new Promise<ResponseHelper>();
            if (runner == null)
            {
                var go = new GameObject("RestClient");
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            runner.StartCoroutine(Send(options, promise));
            return promise;
        }

        static IEnumerator Send(RequestHelper options, Promise<ResponseHelper> promise)
        {
            var request = new UnityWebRequest(options.Uri, options.Method) { downloadHandler = new DownloadHandlerBuffer() };
            string body = options.BodyString ?? (options.Body != null ? JsonUtility.ToJson(options.Body) : null);
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (options.Headers != null) foreach (var h in options.Headers) request.SetRequestHeader(h.Key, h.Value);
            if (options.Timeout.HasValue) request.timeout = options.Timeout.Value;
            yield return request.SendWebRequest();
            bool http = request.result == UnityWebRequest.Result.ProtocolError;
            bool network = !http && request.result != UnityWebRequest.Result.Success;
            if (network || http)
                promise.Reject(new RequestException(request.error, http, network, request.responseCode, request.downloadHandler?.text));
            else
                promise.Resolve(new ResponseHelper(request));
        }
    }
}
