/*
 * Tests Starter through AppService, and GetRequest directly, against the SMEV process started by
 * SmevStandIn. Settings from Support.Settings point into a fresh temporary folder. Messages are
 * put into SMEV's queue or read from it with raw frames through SmevStandIn.Call, so the tests
 * check both what the service logged and what SMEV holds.
 */
using Smev.Server;
using Xunit;

namespace SMEVService.Tests
{
    public class SmevTests
    {
        [Fact]
        public async Task Starter_SendsOutFilesToSmev()
        {
            using var smev = new SmevStandIn();
            var folder = Support.NewFolder();
            var logger = new TestLogger<AppService>();
            var service = new AppService(logger, Support.Settings(smev.Port, folder));
            File.WriteAllText(Path.Combine(folder, "Out", "a.xml"), "<a>один</a>");
            File.WriteAllText(Path.Combine(folder, "Out", "b.xml"), "<b/>");

            await service.StartAsync(CancellationToken.None);
            Support.WaitFor(() => Directory.GetFiles(Path.Combine(folder, "Out")).Length == 0);
            await service.StopAsync(CancellationToken.None);

            // Each GetRequest call takes one queued message as [id, message]. Keying by message
            // maps each file's content to its id whatever the dequeue order.
            var queued = Enumerable.Range(0, 2).Select(_ => smev.Call(2, "GetRequest")).ToDictionary(m => m[1], m => m[0]);
            Assert.Contains($"Information: Объект a.xml отправлен в СМЭВ, идентификатор сообщения {queued["<a>один</a>"]}", logger.Messages);
            Assert.Contains($"Information: Объект b.xml отправлен в СМЭВ, идентификатор сообщения {queued["<b/>"]}", logger.Messages);
            Assert.Contains("Information: AppService остановлен", logger.Messages);
        }

        [Fact]
        public async Task Starter_SmevDown_LogsErrorKeepsFilesAndSendsThemOnceBack()
        {
            // Not in a using, since it is killed mid-test and its port is reused by a second
            // instance.
            var smev = new SmevStandIn();
            var folder = Support.NewFolder();
            var file = Path.Combine(folder, "Out", "a.xml");
            var logger = new TestLogger<AppService>();
            var service = new AppService(logger, Support.Settings(smev.Port, folder));
            await service.StartAsync(CancellationToken.None);
            Support.WaitFor(() => logger.Messages.Any(m => m.StartsWith("Information: Открыт канал")));

            // The open channel breaks with SMEV, and each pass fails until it is back.
            smev.Dispose();
            File.WriteAllText(file, "<a/>");
            // Two errors show that failing passes keep repeating while the file waits in Out.
            Support.WaitFor(() => logger.Messages.Count(m => m.StartsWith("Error: Ошибка обмена со СМЭВ")) >= 2);
            Assert.True(File.Exists(file));

            using (new SmevStandIn(smev.Port))
            {
                // The file is gone only once a reconnected pass has sent it and read its id.
                Support.WaitFor(() => !File.Exists(file));
            }

            await service.StopAsync(CancellationToken.None);
        }

        [Fact]
        public async Task GetRequest_ReceivesQueuedMessagesIntoIn()
        {
            using var smev = new SmevStandIn();
            var folder = Support.NewFolder();
            var first = smev.Call(1, "SendRequest", "<a/>")[0];
            var second = smev.Call(1, "SendRequest", "<b/>")[0];
            var getRequest = new GetRequest(new TestLogger<GetRequest>(), Support.Settings(smev.Port, folder));

            await getRequest.StartAsync(CancellationToken.None);
            Support.WaitFor(() => Directory.Exists(Path.Combine(folder, "In")) && Directory.GetFiles(Path.Combine(folder, "In")).Length == 2);
            // At a 200 ms interval this pause lets further passes run, so any extra file they
            // wrote would show in the count below.
            Thread.Sleep(500);
            await getRequest.StopAsync(CancellationToken.None);

            Assert.Equal("<a/>", File.ReadAllText(Path.Combine(folder, "In", first)));
            Assert.Equal("<b/>", File.ReadAllText(Path.Combine(folder, "In", second)));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "In")).Length);
            // Two empty strings mean the service has emptied the queue.
            Assert.Equal(new[] { "", "" }, smev.Call(2, "GetRequest"));
        }
    }
}
