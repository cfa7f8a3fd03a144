/*
 * Exercises the agent's application service end to end through the shared Agent.Client plug-in.
 * Each test calls the services over the channels, then blocks on recorded callbacks with WaitFor
 * or WaitForItem before asserting, because the agent answers on its own threads. Tests that touch
 * sessions use session ids of their own, so state that one test leaves in the process-wide
 * singletons does not meet another test's data. Tests that change shared state put it back in
 * finally blocks, so later tests still find a connected, subscribed client with feed status 0.
 * That shared state includes the open services, the feed status and the subscriber lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using BribeRo.commonutils;
using BribeRo.commonutils.subscriptions;
using BribeRo.serviceinterfaces.packageinfo;
using com.quadaro.commons;
using ElveRix;
using ElveRix.applications;
using ElveRix.packageProcess;
using Xunit;

namespace QuadaRoAgent.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public void StartOpensTheServicesAndCloseAllTellsTheSubscribersAndClosesThem()
        {
            // The first read of Agent.Client runs Agent's static constructor, which starts the
            // agent and connects this client. The session id read over the channel must equal the
            // one read from the in-process singleton.
            Client client = Agent.Client;
            Assert.Equal(ApplicationSingleton.Instance.getSessionID(), client.App.getSessionID());
            // At this point the test expects no package information request to be pending.
            Assert.False(client.Info.IsWaitingForRequest());
            Assert.NotNull(client.Items.getCurrentItems());

            // A second start only warns: the open services go on answering
            ServicesLoader.Init();
            // The static constructor set feed status 0, so reading 0 over the old channel after
            // the second Init shows that the first services still answer.
            Assert.Equal(0, client.App.getFeedStatus());

            // Closing the services must be undone in finally; otherwise every later test would
            // find the services gone and Agent.Client dead.
            try
            {
                ServicesLoader.CloseAll();
                // Subscribers must be told before their channels close; any recorded
                // OnApplicationClosing call ends the wait.
                client.WaitFor("OnApplicationClosing", a => true);
                // Client's constructor subscribes over the three channels, so with the services
                // closed, creating a client must throw.
                Assert.ThrowsAny<Exception>(() => new Client());
            }
            finally
            {
                // Abort rather than Dispose: Dispose would call Unsubscribe on services that are
                // already closed, and that exception would escape this finally.
                client.Abort();
                // The services are reopened and the shared client is replaced, so later tests get
                // a freshly subscribed plug-in with an empty call history.
                ServicesLoader.Init();
                Agent.Client = new Client();
            }
        }

        [Fact]
        public void SessionAndFeedStatusReachSubscribersAndFeedZeroStartsTheScheduler()
        {
            // The package and the subscription for session 201 exist before the session is used,
            // so only the feed status decides when the item appears.
            Agent.WritePackage(2011, "1|SessionStudy");
            Agent.WriteSubscriptions(201, Agent.Subscription("Session Kit", Agent.Version(2011, "Session Kit", "1")));
            Client client = Agent.Client;
            try
            {
                // A non-zero feed status is set first; while it holds, the test expects the
                // session's subscription not to become an item.
                client.App.setFeedStatus(1);
                client.WaitFor("OnFeedStatusChanged", a => (int)a[0] == 1);
                Assert.Equal(1, client.App.getFeedStatus());

                // UseSession returns only after OnSessionChanged for 201 has been recorded, so the
                // reads below see the switch.
                Agent.UseSession(client, 201);
                Assert.Equal(201, client.App.getSessionID());
                // Besides the live session id, the switch is expected to persist 201 as the last
                // session id in the global setting.
                Assert.Equal(201, CommonUtils.ReadGlobalSetting().LastSessionId);
                // subscriptions.xml for 201 lists Session Kit, yet no item exists while the feed
                // status is 1.
                Assert.Null(client.Items.getItemByName("Session Kit"));
            }
            finally
            {
                // Resetting to 0 in finally leaves later tests in the feed state the static
                // constructor set up; per the test name, a zero feed also starts the scheduler.
                client.App.setFeedStatus(0);
            }
            // These waits sit after the finally, so the reset happens even when an assert fails,
            // but only a passing run goes on to await the item the scheduler adds.
            client.WaitFor("OnFeedStatusChanged", a => (int)a[0] == 0);
            client.WaitForItem("ItemAdded", "Session Kit", i => true);
        }

        [Fact]
        public void SessionSwitchCopiesTheNewerVersionOfAProductThatBothSessionsHold()
        {
            // Both sessions get a stored LocalSetting with LastElversionNumber 12, matching the
            // _12 suffix of every version folder built below, and are marked as run.
            foreach (int sessionId in new[] { 211, 212 })
            {
                VersionUtils.StoreSetting(sessionId, new LocalSetting() { SessionId = sessionId, LastElversionNumber = 12 });
                GeneralUtils.SetELVersionLastRun(sessionId);
            }
            // Session 211 holds Delta Kit version 2 with a workspace, while 212 holds only an
            // empty version 1. After the switch, 212 is expected to hold version 2's files and to
            // lose its version 1 folder.
            string newer = Path.Combine(Agent.SessionFolder(211), "Delta Kit", "Version 2_12", "Workspaces");
            Directory.CreateDirectory(newer);
            File.WriteAllText(Path.Combine(newer, "Delta.tsw"), "delta");
            string older = Path.Combine(Agent.SessionFolder(212), "Delta Kit", "Version 1_12");
            Directory.CreateDirectory(older);
            // Echo Kit: 211 holds versions 9 and 10 and 212 only version 9. Expecting version 10
            // in 212 means the versions are not compared as plain text, where "Version 9_12" would
            // sort after "Version 10_12".
            foreach (string version in new[] { "Version 9_12", "Version 10_12" })
            {
                Directory.CreateDirectory(Path.Combine(Agent.SessionFolder(211), "Echo Kit", version));
            }
            Directory.CreateDirectory(Path.Combine(Agent.SessionFolder(212), "Echo Kit", "Version 9_12"));

            Client client = Agent.Client;
            // The order matters: 212 is set after 211, and all the assertions check what 212's
            // folder ends up holding.
            Agent.UseSession(client, 211);
            Agent.UseSession(client, 212);

            Assert.True(File.Exists(Path.Combine(Agent.SessionFolder(212), "Delta Kit", "Version 2_12", "Workspaces", "Delta.tsw")));
            Assert.False(Directory.Exists(older));
            // The sample workspace is found by the display name "Delta Kit ( Version 2 )", which
            // is built from the product name and the version number without the _12 suffix.
            Assert.True(File.Exists(PackageDownloader.GetSampleWorkspaceFullPath("Delta Kit ( Version 2 )")));
            Assert.True(Directory.Exists(Path.Combine(Agent.SessionFolder(212), "Echo Kit", "Version 10_12")));
        }

        [Fact]
        public void UserValuesAreSetAndReadBack()
        {
            // Each setter is read back by its getter in separate calls, so the values must be held
            // by the agent between calls.
            Client client = Agent.Client;
            client.App.setUserScreenName("trader");
            client.App.setUserGroupId(42);
            client.App.setStatus("online");

            Assert.Equal("trader", client.App.getUserScreenName());
            Assert.Equal(42, client.App.getUserGroupId());
            Assert.Equal("online", client.App.getStatus());
        }

        [Fact]
        public void UiRequestsRaiseTheApplicationEvents()
        {
            // The handlers run on agent threads, so entries are added under a lock on the list.
            List<string> raised = new List<string>();
            Action<string> record = e => { lock (raised) { raised.Add(e); } };
            ApplicationSingleton app = ApplicationSingleton.Instance;
            app.OnShowDashboard += visible => record("dashboard " + visible);
            app.OnShowFreeTrialsEnvNotAllowWarning += itemName => record("not allowed " + itemName);
            app.OnShowFreeTrialEndingWarning += itemName => record("ending " + itemName);
            // The components are joined with commas, so the single element appears unchanged in
            // the recorded text.
            app.TradingAppLaunched += components => record("launched " + string.Join(",", components));

            Client client = Agent.Client;
            client.App.showDashboard(true);
            client.App.showFreeTrialsEnvNotAllowWarning("Trial Kit");
            client.App.showFreeTrialEndingWarning("Ending Kit");
            client.App.LaunchTradingApp(new[] { "<App name=\"Scanner\" />" });

            // The calls return before the events are known to have fired, so the test polls until
            // all four are recorded; the assert that follows also requires them in call order.
            Agent.WaitUntil(() => raised.Count == 4, "the four events");
            Assert.Equal(new[] { "dashboard True", "not allowed Trial Kit", "ending Ending Kit", "launched <App name=\"Scanner\" />" }, raised);
        }

        [Fact]
        public void NotificationsWaitForTheFirstSubscriberAndStopAfterUnsubscribe()
        {
            Client client = Agent.Client;
            // The shared client leaves the package information subscribers first, so no subscriber
            // is present when the first request is raised.
            client.Info.Unsubscribe(client.Id);
            try
            {
                // RaiseRequestInfo returns once the singleton's own event has fired; the test
                // expects the notification to be held until a subscriber arrives.
                RaiseRequestInfo("before any subscriber");
                client.Info.Subscribe(client.Id);
                // Subscribing afterwards must deliver the held request to this client.
                client.WaitFor("RequestInfo", a => (string)a[0] == "before any subscriber");

                // The second client keeps one subscriber present, so after this client
                // unsubscribes, the next request goes to it instead of being held.
                using (Client other = new Client())
                {
                    client.Info.Unsubscribe(client.Id);
                    RaiseRequestInfo("after unsubscribe");
                    other.WaitFor("RequestInfo", a => (string)a[0] == "after unsubscribe");
                }
                // After the second client is disposed, this client must still hold no record of
                // the second request.
                Assert.Empty(client.Received("RequestInfo", a => (string)a[0] == "after unsubscribe"));
            }
            finally
            {
                // Resubscribing in finally returns the shared client to the state that later tests
                // expect.
                client.Info.Subscribe(client.Id);
            }
        }

        [Fact]
        public void TsnotifyRunsTheSchedulerAndIsAnsweredWithTheImage()
        {
            // The session starts with an empty subscription list; the package and the subscription
            // are written only afterwards, so Notified Kit can only appear through the HTTP
            // request below.
            Agent.WriteSubscriptions(1401);
            Client client = Agent.Client;
            Agent.UseSession(client, 1401);
            Agent.WritePackage(14011, "1|NotifiedStudy");
            Agent.WriteSubscriptions(1401, Agent.Subscription("Notified Kit", Agent.Version(14011, "Notified Kit", "1")));

            using (WebClient web = new WebClient())
            {
                // The notify path must answer with exactly the bytes of notify.gif in the test
                // folder. Per the test name, the same request runs the scheduler that then picks
                // up Notified Kit.
                Assert.Equal(File.ReadAllBytes(Path.Combine(Agent.Folder, "notify.gif")), web.DownloadData("http://localhost:8780/tsnotify"));
                Assert.Equal("image/gif", web.ResponseHeaders[HttpResponseHeader.ContentType]);
                Assert.NotNull(client.Items.getItemByName("Notified Kit"));

                // Any other path answers 404, which WebClient raises as a WebException that
                // carries the HTTP response.
                WebException notFound = Assert.Throws<WebException>(() => web.DownloadData("http://localhost:8780/other"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)notFound.Response).StatusCode);
            }
        }

        /// <summary>
        /// Has the package information singleton tell its subscribers that a request started
        /// </summary>
        private static void RaiseRequestInfo(string uniqueID)
        {
            // A ManualResetEvent stays set once signalled, so WaitOne also succeeds when the event
            // fired before the wait began.
            ManualResetEvent raised = new ManualResetEvent(false);
            // Only the event for this uniqueID signals, so requests raised by other code do not
            // end the wait.
            PackageInfoSingleton.delRequestInfo handler = id => { if (id == uniqueID) raised.Set(); };
            PackageInfoSingleton.Instance.OnRequestInfo += handler;
            PackageInfoSingleton.Instance.Request(0, uniqueID);
            // Fails the test if the event has not fired within 30 seconds.
            Assert.True(raised.WaitOne(TimeSpan.FromSeconds(30)));
            PackageInfoSingleton.Instance.OnRequestInfo -= handler;
        }
    }
}
