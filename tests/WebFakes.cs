using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>An HTTP context with a session, for running controllers and filters as MVC does.</summary>
    public class FakeHttpContext : HttpContextBase
    {
        /// <summary>
        /// The first cookie makes Mono's System.Web read the configuration as a hosted web
        /// application's, which a test is not: the test's own configuration is put back.
        /// </summary>
        static FakeHttpContext()
        {
            var system = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            object own = system.GetValue(null);
            new HttpCookie("init", "init").Expires = DateTime.Now;
            system.SetValue(null, own);
        }

        class FakeSession : HttpSessionStateBase
        {
            readonly Dictionary<string, object> values = new Dictionary<string, object>();
            public override object this[string name] { get => values.TryGetValue(name, out var v) ? v : null; set => values[name] = value; }
        }

        class FakeRequest : HttpRequestBase
        {
            public override string RawUrl => "/Attendance/Attendance";
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
        }

        public class FakeResponse : HttpResponseBase
        {
            public readonly System.Text.StringBuilder Written = new System.Text.StringBuilder();
            public override int StatusCode { get; set; } = 200;
            public override string ContentType { get; set; }
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public override void Write(string s) => Written.Append(s);
        }

        public override HttpSessionStateBase Session { get; } = new FakeSession();
        public override HttpRequestBase Request { get; } = new FakeRequest();
        public override HttpResponseBase Response { get; } = new FakeResponse();

        /// <summary>The controller with this context, signed in as the person (or nobody).</summary>
        public static T Controller<T>(int? personid) where T : Controller, new()
        {
            var controller = new T();
            var context = new FakeHttpContext();
            context.Session["UserID"] = personid;
            context.Session["HaveSchedule"] = true;
            controller.ControllerContext = new ControllerContext(new RequestContext(context, new RouteData()), controller);
            return controller;
        }

        /// <summary>What a result writes to the response, with its status code.</summary>
        public static string Run(Controller controller, ActionResult result)
        {
            var response = (FakeResponse)controller.Response;
            response.Written.Clear();
            result.ExecuteResult(controller.ControllerContext);
            return response.StatusCode + " " + response.Written;
        }
    }
}
