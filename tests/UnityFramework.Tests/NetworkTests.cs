/*
 * Drives NetworkManager's HTTP handles against a local HttpListener server. The tests cover GET
 * and POST results, failure states, file downloads with resume, one-at-a-time queueing, timeouts,
 * aborts and URL helpers. Each test pairs a Scene, whose RunUntil and Frames advance frames on the
 * test thread, with a Server whose handler delegate decides every reply. Send subscribes to
 * OnReceive before queuing the handle and runs frames until it fires, so every assertion after it
 * sees a finished handle. Server handlers run on pool threads, so the lists they fill are locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace UnityFramework.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 and a free port; each request is handled on its own thread.</summary>
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Action<HttpListenerContext> handle;
        public readonly string Url;

        public Server(Action<HttpListenerContext> handle)
        {
            this.handle = handle;
            // Binding port 0 lets the OS choose a free port; the probe is stopped at once so
            // HttpListener can claim that port through its prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // HttpListener prefixes must end in a slash, which Url does, and the tests append
            // their paths to the same string.
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive if Dispose is never
            // reached.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives; Dispose closes the listener,
                    // which makes it throw and ends this loop.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request goes to the thread pool, so a handler that blocks, as in the
                // timeout test, does not stop later requests from being accepted.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // An exception escaping a pool work item would end the process, so handler
                        // failures are swallowed and only the client sees a missing or broken
                        // reply.
                        handle(context);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        public static void Reply(HttpListenerContext context, byte[] body, int status = 200)
        {
            context.Response.StatusCode = status;
            // ContentLength64 must be set before the first write to the output stream; Close then
            // completes the response.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public static void Reply(HttpListenerContext context, string body)
        {
            Reply(context, System.Text.Encoding.UTF8.GetBytes(body));
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class NetworkTests
    {
        private static bool Send(Scene scene, HttpHandle handle)
        {
            bool received = false;
            // Subscribing before HttpAction means the callback cannot fire before the flag is
            // being watched.
            handle.OnReceive += h => received = true;
            NetworkManager.Instance.HttpAction(handle);
            return scene.RunUntil(() => received);
        }

        [Fact]
        public void GetRunsItsCallbackOnTheLoop()
        {
            using (Scene scene = new Scene())
            using (Server server = new Server(c => Server.Reply(c, "hello " + c.Request.Url.AbsolutePath)))
            {
                int thread = 0;
                HttpHandle handle = NetworkManager.HttpStrAction(server.Url + "greet", h => thread = Thread.CurrentThread.ManagedThreadId);
                Assert.True(Send(scene, handle));
                // The callback must run on the thread that advances the scene, not on a network or
                // pool thread.
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
                // The server echoes the request path, so /greet shows the URL reached it
                // unchanged.
                Assert.Equal("hello /greet", handle.Result);
                Assert.Equal(EHTTPHANDLESTATE.success, handle.State);
            }
        }

        [Fact]
        public void PostSendsFormPairsAndHeaders()
        {
            string seen = null;
            using (Scene scene = new Scene())
            using (Server server = new Server(c =>
            {
                seen = c.Request.HttpMethod + " " + c.Request.ContentType + " " + c.Request.Headers["X-Token"] + " " + new StreamReader(c.Request.InputStream).ReadToEnd();
                Server.Reply(c, "posted");
            }))
            {
                HttpHandle handle = new HttpHandle(server.Url, null, EHTTPACTIONHANDLETYPE.Post);
                handle.SetPostValue(new Dictionary<string, string> { { "a", "1" }, { "b", "x" } });
                handle.SetHeader(new Dictionary<string, string> { { "X-Token", "t1" } });
                Assert.True(Send(scene, handle));
                // The pairs arrive URL-encoded in insertion order, a=1&b=x, with the custom header
                // passed through.
                Assert.Equal("POST application/x-www-form-urlencoded t1 a=1&b=x", seen);
                Assert.Equal("posted", handle.Result);
            }
        }

        [Fact]
        public void FailedRequestsReportFail()
        {
            using (Scene scene = new Scene())
            using (Server server = new Server(c => Server.Reply(c, new byte[0], 500)))
            {
                HttpHandle get = NetworkManager.HttpStrAction(server.Url, null);
                // Send still returns true on a 500, so OnReceive fires for failures too, and only
                // State tells them apart.
                Assert.True(Send(scene, get));
                Assert.Equal(EHTTPHANDLESTATE.fail, get.State);

                HttpHandle post = new HttpHandle(server.Url, null, EHTTPACTIONHANDLETYPE.Post);
                Assert.True(Send(scene, post));
                Assert.Equal(EHTTPHANDLESTATE.fail, post.State);
            }
        }

        [Fact]
        public void DownloadsResumesAndSkipsCompleteFiles()
        {
            // 3000 bytes of i*7 cut to a byte repeat every 256, so any misplaced offset changes
            // the content.
            byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            List<string> ranges = new List<string>();
            using (Scene scene = new Scene())
            using (Server server = new Server(c =>
            {
                string range = c.Request.Headers["Range"];
                lock (ranges)
                    ranges.Add(range ?? "none");
                // whole.bin always answers 200 with the full body, even when a Range header was
                // sent.
                if (range == null || c.Request.Url.AbsolutePath == "/whole.bin")
                    Server.Reply(c, data);
                else
                    Server.Reply(c, data.Skip(int.Parse(range.Substring(6).TrimEnd('-'))).ToArray(), 206);
            }))
            {
                string folder = scene.Root + "/downloads", file = folder + "/data.bin";
                Assert.True(Send(scene, NetworkManager.HttpLoadFileAction(server.Url + "data.bin", folder, "data.bin")));
                Assert.Equal(data, File.ReadAllBytes(file));
                // A first download with no partial file on disk sends no Range header.
                Assert.Equal(new[] { "none" }, ranges);

                File.WriteAllBytes(file, data.Take(1000).ToArray());
                ranges.Clear();
                Assert.True(Send(scene, NetworkManager.HttpLoadFileAction(server.Url + "data.bin", folder, "data.bin", true)));
                // With 1000 bytes on disk and resume on, the handle makes one request without a
                // range, then asks for bytes=1000- and appends the rest.
                Assert.Equal(new[] { "none", "bytes=1000-" }, ranges);
                Assert.Equal(data, File.ReadAllBytes(file));

                File.WriteAllBytes(file, data.Take(1000).ToArray());
                HttpHandle whole = NetworkManager.HttpLoadFileAction(server.Url + "whole.bin", folder, "data.bin", true);
                Assert.True(Send(scene, whole));
                Assert.Equal(data, File.ReadAllBytes(file));
                // When the server ignores the range and sends all 3000 bytes, the partial file is
                // replaced rather than appended to, giving 3000 bytes and not 4000.
                Assert.Equal(data.Length, whole.TotalLength);

                ranges.Clear();
                HttpHandle complete = NetworkManager.HttpLoadFileAction(server.Url + "data.bin", folder, "data.bin", true);
                Assert.True(Send(scene, complete));
                // A file that already holds every byte costs only the unranged request, and
                // ReadLength still reports the full 3000.
                Assert.Equal(new[] { "none" }, ranges);
                Assert.Equal(EHTTPHANDLESTATE.success, complete.State);
                Assert.Equal(data.Length, complete.ReadLength);
                Assert.Equal(data, File.ReadAllBytes(file));
            }
        }

        [Fact]
        public void QueuedRequestsRunOneAfterAnother()
        {
            List<string> events = new List<string>();
            using (Scene scene = new Scene())
            using (Server server = new Server(c =>
            {
                string name = c.Request.Url.AbsolutePath;
                lock (events)
                    events.Add("start " + name);
                // The 100 ms pause widens the window in which a second request would overlap the
                // first if both were sent together.
                Thread.Sleep(100);
                lock (events)
                    events.Add("end " + name);
                Server.Reply(c, name);
            }))
            {
                List<string> results = new List<string>();
                NetworkManager.Instance.HttpAction(NetworkManager.HttpStrAction(server.Url + "a", h => results.Add(h.Result)));
                NetworkManager.Instance.HttpAction(NetworkManager.HttpStrAction(server.Url + "b", h => results.Add(h.Result)));
                Assert.True(scene.RunUntil(() => results.Count == 2));
                Assert.Equal(new[] { "/a", "/b" }, results);
                // Strict start-end order shows b is not sent until a has been answered, and
                // results keep the queue order.
                Assert.Equal(new[] { "start /a", "end /a", "start /b", "end /b" }, events);
            }
        }

        [Fact]
        public void UnansweredRequestsAreAbortedOnTimeoutAndOnDestroy()
        {
            int arrived = 0;
            using (ManualResetEvent release = new ManualResetEvent(false))
            using (Scene scene = new Scene())
            using (Server server = new Server(c =>
            {
                Interlocked.Increment(ref arrived);
                // The handler never replies until release is set, so both requests stay
                // unanswered.
                release.WaitOne();
            }))
            {
                HttpHandle slow = NetworkManager.HttpStrAction(server.Url + "slow", null);
                bool received = false;
                slow.OnReceive += h => received = true;
                NetworkManager.Instance.HttpAction(slow);
                // The step of 0 seconds lets frames run without advancing time, so waiting for
                // arrival does not use up the request's timeout.
                Assert.True(scene.RunUntil(() => arrived == 1, 0f));
                scene.Frames(1, 14f);
                Assert.False(received);
                // The request is not received after 14 seconds but is received after 16, so the
                // timeout lies between the two; a timed-out handle still gets OnReceive, with a
                // null Result.
                scene.Frames(1, 2f);
                Assert.True(received);
                Assert.Null(slow.Result);

                HttpHandle running = NetworkManager.HttpStrAction(server.Url + "running", null);
                NetworkManager.Instance.HttpAction(running);
                Assert.True(scene.RunUntil(() => arrived == 2));
                // While the server holds the reply, the handle stays in prepare.
                Assert.Equal(EHTTPHANDLESTATE.prepare, running.State);
                // Disposing the manager's singleton must abort the request in flight; one frame
                // lets the destruction run, after which the handle has left prepare.
                MonoSingletonProperty<NetworkManager>.Dispose();
                scene.Frames(1, 0.02f);
                Assert.NotEqual(EHTTPHANDLESTATE.prepare, running.State);
                // Setting release frees the pool threads still blocked in the handler before the
                // server and the event are disposed.
                release.Set();
            }
        }

        [Fact]
        public void UrlHelpers()
        {
            Dictionary<string, string> values = new Dictionary<string, string> { { "y", "2" } };
            // The trailing & is kept as the separator, so y=2 is added directly with no extra & or
            // ?.
            Assert.Equal("a?x=1&y=2", HttpHandle.SpliceUrl("a?x=1&", values));
            Assert.Null(HttpHandle.SpliceUrl(null, values));
            // A URL that already has a query gets the version added with & under the key v.
            Assert.Equal("a?x=1&v=" + ConfigManager.Instance.Version, HttpHandle.AddVersionSuffix("a?x=1"));
        }
    }
}
