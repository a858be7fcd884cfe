/*
 * Each test runs in a new temporary folder set as the current directory, against an HttpListener
 * on a free loopback port. A background thread accepts requests and answers each one on the thread
 * pool from n_Content, recording every requested link. Tests build an UpdateManager from
 * FileCheckSum lists, or from the shipped settings with Server repointed, and wire its events to
 * ManualResetEvents. They then call StartAsync and wait up to 20 seconds. They check that files
 * land under autoupdate in list order, and that Stop, a path outside autoupdate or a 404 ends the
 * run without UpdateCompleted and without requesting the next file. Dispose closes the listener,
 * restores the directory and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Autoupdate.Tests
{
    /// <summary>
    /// Runs UpdateManager against an HttpListener on 127.0.0.1, in a fresh current directory.
    /// </summary>
    public class UpdateManagerTests : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can restore the process-wide current directory, against which
        /// relative paths such as autoupdate and x.txt resolve.
        /// </summary>
        private readonly string n_OldDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// A GUID in "N" format (32 hex digits) gives each test instance its own folder.
        /// </summary>
        private readonly string n_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly HttpListener n_Listener = new HttpListener();
        /// <summary>
        /// Ends with a slash, as HttpListener prefixes require, and is given to the configs as
        /// Server.
        /// </summary>
        private readonly string n_Server;
        /// <summary>
        /// What the server answers for each link; any other link gets 404. Links in n_Slow are
        /// sent in small chunks with pauses between them.
        /// </summary>
        private readonly Dictionary<string, byte[]> n_Content = new Dictionary<string, byte[]>();
        private readonly List<string> n_Slow = new List<string>();
        /// <summary>
        /// Locked because Answer runs on several pool threads at once.
        /// </summary>
        private readonly List<string> n_Requests = new List<string>();

        public UpdateManagerTests()
        {
            Directory.CreateDirectory(n_Folder);
            Directory.SetCurrentDirectory(n_Folder);
            // Port 0 lets the system pick a free port; the TcpListener stops right away so that
            // HttpListener can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            n_Server = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            n_Listener.Prefixes.Add(n_Server);
            n_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the Serve loop.
            n_Listener.Close();
            Directory.SetCurrentDirectory(n_OldDirectory);
            // The recursive delete also removes the downloaded autoupdate tree.
            Directory.Delete(n_Folder, true);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Any exception ends the thread, including the one caused by Dispose closing the
                // listener.
                try { context = n_Listener.GetContext(); }
                catch (Exception) { return; }
                // Each request is answered on the pool, so a slow response does not hold up
                // accepting the next one.
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // For a request to big.bin on the listener this gives "big.bin", matching the
            // n_Content keys, which are Link values.
            string link = context.Request.Url.AbsolutePath.TrimStart('/');
            // Recorded before the lookup, so requests answered with 404 are listed too.
            lock (n_Requests) { n_Requests.Add(link); }
            byte[] body;
            try
            {
                if (!n_Content.TryGetValue(link, out body))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                bool slow = n_Slow.Contains(link);
                // The length is set before any write, so the client knows the total; the tests
                // compare reported Size against the body length.
                context.Response.ContentLength64 = body.Length;
                // The 1 MiB slow body goes out in 256 chunks with 20 ms pauses, about five
                // seconds, which leaves time to stop partway.
                for (int offset = 0; offset < body.Length; offset += 4096)
                {
                    context.Response.OutputStream.Write(body, offset, Math.Min(4096, body.Length - offset));
                    context.Response.OutputStream.Flush();
                    if (slow) { Thread.Sleep(20); }
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away, as a stopped download does.
            }
        }

        private static FileCheckSum Listed(string path, string link)
        {
            FileCheckSum file = new FileCheckSum();
            file.Path = path;
            file.Link = link;
            return file;
        }

        private UpdateManager Manager(List<FileCheckSum> files)
        {
            AutoupdateConfig config = new AutoupdateConfig();
            config.Server = n_Server;
            return new UpdateManager(files, config);
        }

        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        [Fact]
        public void UpdateFetchesTheShippedSettingsFilesIntoAutoupdate()
        {
            // Loads the settings file copied beside the test assembly and checks its shipped
            // contents before pointing Server at the local listener.
            AutoupdateConfig config = AutoupdateConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoupdateConfig.xml"));
            Assert.Equal("http://127.0.0.1:8000/", config.Server);
            Assert.Equal(2, config.Files.Count);
            config.Server = n_Server;
            foreach (FileCheckSum file in config.Files)
            {
                // 10000 'x' characters plus the link make each body distinct and three 4096-byte
                // chunks long.
                n_Content[file.Link] = Encoding.UTF8.GetBytes(new string('x', 10000) + file.Link);
            }
            UpdateManager manager = new UpdateManager(config.Files, config);
            List<string> completedFiles = new List<string>();
            // Progress is raised on pool threads, so the last of it can come after UpdateCompleted.
            List<string> fullProgress = new List<string>();
            bool wrongFile = false;
            ManualResetEvent bothFull = new ManualResetEvent(false);
            ManualResetEvent completed = new ManualResetEvent(false);
            manager.ProcessUpdateFileChanged += delegate(object sender, UpdateFileEventArgs e)
            {
                lock (fullProgress)
                {
                    // Mismatches only set flags here; they are asserted later on the test thread.
                    if (e.Size != n_Content[e.Name].Length) { wrongFile = true; }
                    // Each name is counted once, at 100% with every byte received; bothFull waits
                    // until both files have got there.
                    if (e.ProgressPercentage == 100 && e.ReceiveSize == e.Size && !fullProgress.Contains(e.Name)) { fullProgress.Add(e.Name); }
                    if (fullProgress.Count == 2) { bothFull.Set(); }
                }
            };
            manager.UpdateFileCompleted += delegate(object sender, UpdateFileEventArgs e) { completedFiles.Add(e.Name); };
            manager.UpdateCompleted += delegate { completed.Set(); };

            manager.StartAsync();

            Assert.True(completed.WaitOne(Wait));
            Assert.True(bothFull.WaitOne(Wait));
            // The second shipped entry has a subfolder path, so nested folders under autoupdate
            // are covered.
            Assert.Contains('/', config.Files[1].Path);
            foreach (FileCheckSum file in config.Files)
            {
                Assert.Equal(n_Content[file.Link], File.ReadAllBytes(Path.Combine("autoupdate", file.Path)));
            }
            // Completion must follow list order.
            Assert.Equal(new[] { config.Files[0].Path, config.Files[1].Path }, completedFiles);
            Assert.False(wrongFile);
        }

        [Fact]
        public void StopDuringASlowDownloadRaisesStoppedAndFetchesNothingMore()
        {
            n_Content["big.bin"] = new byte[1024 * 1024];
            n_Slow.Add("big.bin");
            n_Content["next.txt"] = new byte[10];
            UpdateManager manager = Manager(new List<FileCheckSum> { Listed("big.bin", "big.bin"), Listed("next.txt", "next.txt") });
            ManualResetEvent progress = new ManualResetEvent(false);
            ManualResetEvent stopped = new ManualResetEvent(false);
            ManualResetEvent completed = new ManualResetEvent(false);
            manager.ProcessUpdateFileChanged += delegate { progress.Set(); };
            manager.Stopped += delegate { stopped.Set(); };
            manager.UpdateCompleted += delegate { completed.Set(); };

            // Before the first download there is nothing to stop.
            manager.StopAsync();
            manager.StartAsync();
            // Waits for the first progress so that the stop lands during the slow big.bin
            // transfer.
            Assert.True(progress.WaitOne(Wait));
            manager.StopAsync();

            Assert.True(stopped.WaitOne(Wait));
            // A one-second wait with no UpdateCompleted stands for the run not finishing.
            Assert.False(completed.WaitOne(1000));
            // next.txt never being requested shows that the manager did not go on to the second
            // file.
            lock (n_Requests) { Assert.DoesNotContain("next.txt", n_Requests); }
        }

        [Fact]
        public void PathOutsideAutoupdateFailsAndFetchesNothing()
        {
            n_Content["x.txt"] = new byte[10];
            n_Content["next.txt"] = new byte[10];
            // "../x.txt" leads out of autoupdate, and both links exist on the server.
            UpdateManager manager = Manager(new List<FileCheckSum> { Listed("../x.txt", "x.txt"), Listed("next.txt", "next.txt") });
            string failed = null;
            ManualResetEvent fail = new ManualResetEvent(false);
            ManualResetEvent completed = new ManualResetEvent(false);
            manager.UpdateFileFail += delegate(object sender, UpdateFileEventArgs e) { failed = e.Name; fail.Set(); };
            manager.UpdateCompleted += delegate { completed.Set(); };

            manager.StartAsync();

            Assert.True(fail.WaitOne(Wait));
            Assert.Equal("../x.txt", failed);
            Assert.False(completed.WaitOne(1000));
            // An empty request list shows the path was rejected before any download, and x.txt in
            // the temporary folder shows nothing was written one level up.
            lock (n_Requests) { Assert.Empty(n_Requests); }
            Assert.False(File.Exists("x.txt"));
        }

        [Fact]
        public void LinkAnsweredWith404FailsAndIsNotCompleted()
        {
            n_Content["next.txt"] = new byte[10];
            // missing.txt has no entry in n_Content, so Answer replies 404.
            UpdateManager manager = Manager(new List<FileCheckSum> { Listed("missing.txt", "missing.txt"), Listed("next.txt", "next.txt") });
            string failed = null;
            bool fileCompleted = false;
            ManualResetEvent fail = new ManualResetEvent(false);
            ManualResetEvent completed = new ManualResetEvent(false);
            manager.UpdateFileFail += delegate(object sender, UpdateFileEventArgs e) { failed = e.Name; fail.Set(); };
            manager.UpdateFileCompleted += delegate { fileCompleted = true; };
            manager.UpdateCompleted += delegate { completed.Set(); };

            manager.StartAsync();

            Assert.True(fail.WaitOne(Wait));
            Assert.Equal("missing.txt", failed);
            Assert.False(completed.WaitOne(1000));
            // The failing file must not also raise UpdateFileCompleted.
            Assert.False(fileCompleted);
            lock (n_Requests) { Assert.DoesNotContain("next.txt", n_Requests); }
        }
    }
}
