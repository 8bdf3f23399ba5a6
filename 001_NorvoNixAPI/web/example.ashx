<%@ WebHandler Language="C#" Class="Example" %>
// Example of the calls that the site's own pages make: one public method of opAPINew or APIRequest,
// chosen by "call", with the other query parameters as its arguments, e.g.
//   /app1/example.ashx?call=opAPINew.RegisterUser&username=tom&password=secret&email=tom@example.com
//   /app1/example.ashx?call=APIRequest.CheckRegister&username=tom&email=tom@example.com
// It writes what comes back, the out values and APIRequest.ReturnMessage.
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using NorvoNix.API;

public class Example : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        string call = context.Request.QueryString["call"] ?? "";
        object api = call.StartsWith("APIRequest.") ? (object)new APIRequest() : new opAPINew();
        string[] names = context.Request.QueryString.AllKeys.Where(k => k != "call").OrderBy(k => k).ToArray();
        MethodInfo method = api.GetType().GetMethods().FirstOrDefault(m => api.GetType().Name + "." + m.Name == call
            && m.GetParameters().Where(p => !p.IsOut).Select(p => p.Name).OrderBy(n => n).SequenceEqual(names));
        context.Response.ContentType = "text/plain";
        if (method == null)
        {
            context.Response.Write("no such call");
            return;
        }
        ParameterInfo[] parameters = method.GetParameters();
        object[] args = parameters.Select(p => p.IsOut ? null : Convert.ChangeType(context.Request.QueryString[p.Name], p.ParameterType)).ToArray();
        object result = method.Invoke(api, args);
        context.Response.Write(result is DataSet ? ((DataSet)result).GetXml() : result);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].IsOut) context.Response.Write("\n" + parameters[i].Name + "=" + args[i]);
        }
        if (api is APIRequest && ((APIRequest)api).ReturnMessage != null)
        {
            context.Response.Write("\n" + string.Join("\n", ((APIRequest)api).ReturnMessage));
        }
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
