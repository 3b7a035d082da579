using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Castle.Windsor;
using Common;
using Configuration;
using JobDeliverer;
using Microsoft.Owin;
using NLog;
using Services;

namespace Spooler
{
    /// <summary>
    /// Hosts the Web API controllers (attribute routes, resolved from the container) on the spooler port of the loopback
    /// and of this machine's addresses: an HttpListener hands each request to a System.Web.Http.HttpServer, with the
    /// caller's address in MS_OwinContext.
    /// </summary>
    public class WebApiHost : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// An HttpMessageInvoker runs requests straight through HttpServer's pipeline in-process,
        /// with no other hosting layer.
        /// </summary>
        private readonly HttpMessageInvoker server;

        public WebApiHost(IWindsorContainer container, IHttpConfiguration configuration)
        {
            var httpConfiguration = new HttpConfiguration();
            // Only attribute routes are mapped, so an action without a route attribute cannot be
            // reached.
            httpConfiguration.MapHttpAttributeRoutes();
            httpConfiguration.Services.Replace(typeof(IHttpControllerActivator), new ContainerControllerActivator(container));
            httpConfiguration.Services.Replace(typeof(IAssembliesResolver), new ControllerAssemblies());
            server = new HttpMessageInvoker(new HttpServer(httpConfiguration));

            var scheme = configuration.Secure ? "https" : "http";
            foreach (var host in new[] { "localhost", "127.0.0.1" }.Concat(CurrentPlatform.GetLocalIps()))
            {
                listener.Prefixes.Add($"{scheme}://{host}:{configuration.SpoolerPort}/");
            }
        }

        public void Start()
        {
            // The listener must be started before Listen runs, since its loop ends as soon as
            // IsListening is false.
            listener.Start();
            logger.Info($"Web API listening on [{string.Join(", ", listener.Prefixes)}].");
            // Listen runs without being awaited, so Start returns once the listener is bound.
            Task.Run(Listen);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync().ConfigureAwait(false);
                    // Each request is handled on its own task, so a slow request does not hold up
                    // the next accept.
                    _ = Task.Run(() => Handle(context));
                }
                catch (ObjectDisposedException)
                {
                    // A closed listener ends the loop here. Any other failure is logged at debug
                    // level and the loop waits for the next request.
                    return;
                }
                catch (Exception e)
                {
                    logger.Debug(e, "The Web API host took no request.");
                }
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url))
                {
                    // The body is streamed from the listener's input rather than buffered.
                    request.Content = new StreamContent(context.Request.InputStream);
                    foreach (var name in context.Request.Headers.AllKeys)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        // HttpRequestHeaders rejects content headers such as Content-Type, so
                        // those are added to the content's headers instead.
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                        {
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                        }
                    }
                    // Web API's GetOwinContext reads this property, which lets controllers see the
                    // caller's IP. A missing remote endpoint gives a null address.
                    request.Properties["MS_OwinContext"] = new OwinContext { Request = { RemoteIpAddress = context.Request.RemoteEndPoint?.Address.ToString() } };

                    using (var response = await server.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                    {
                        context.Response.StatusCode = (int)response.StatusCode;
                        foreach (var header in response.Headers)
                        {
                            // Multiple values of one header are joined into one comma-separated
                            // value.
                            context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                        }
                        if (response.Content != null)
                        {
                            context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                            // Content-Type goes through its own property above. Content-Length is
                            // not copied, so the body's length is left to the listener.
                            foreach (var header in response.Content.Headers.Where(h => h.Key != "Content-Type" && h.Key != "Content-Length"))
                            {
                                context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                            }
                            await response.Content.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
                        }
                    }
                }
                // Close sends the response. On any failure, Abort drops the connection instead,
                // after the error is logged.
                context.Response.Close();
            }
            catch (Exception e)
            {
                logger.Error(e, $"Request [{context.Request.Url}] failed.");
                context.Response.Abort();
            }
        }

        public void Dispose()
        {
            // Closing the listener first ends Listen, and only then is the Web API server
            // disposed.
            listener.Close();
            server.Dispose();
        }

        private class ContainerControllerActivator : IHttpControllerActivator
        {
            private readonly IWindsorContainer container;

            public ContainerControllerActivator(IWindsorContainer container)
            {
                this.container = container;
            }

            public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
            {
                // Controllers come from the container, so their dependencies are injected.
                var controller = (IHttpController)container.Resolve(controllerType);
                // When Web API disposes the request, Release hands the controller back to Windsor,
                // which can then dispose it and its tracked dependencies.
                request.RegisterForDispose(new Release(() => container.Release(controller)));
                return controller;
            }
        }

        // Only the controllers' assemblies: a process that also holds the Desktop Interface (the tests) can't load its WPF types.
        private class ControllerAssemblies : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies() => new[] { typeof(HttpServiceController).Assembly, typeof(HttpJobDataController).Assembly };
        }

        /// <summary>
        /// Wraps an Action as an IDisposable, so it can be registered with RegisterForDispose.
        /// </summary>
        private class Release : IDisposable
        {
            private readonly Action release;

            public Release(Action release)
            {
                this.release = release;
            }

            public void Dispose() => release();
        }
    }
}
