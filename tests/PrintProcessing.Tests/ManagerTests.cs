/*
 * Runs the service's remote listener in-process and talks to it through a cTransfer remoting
 * proxy, as the manager does. The test checks that the listener answers only on loopback and that
 * the app list reads the form width without depending on culture. It saves registry, proxy and
 * printer settings and reads them back, including after a listener restart. A PrintForm call must
 * then produce a print-job file with the expected mappings. A second test checks the app list
 * sorter on text and number columns in both directions.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Lantaria.Pod.PreProcessor;
using PrintProcessorManager;
using Remote;
using Spring.Context.Support;
using Xunit;

namespace PrintProcessing.Tests
{
	/// <summary>The manager's side: the remoting calls it makes on the service, and its list order.</summary>
	public class ManagerTests : ServiceFolder
	{
		[Fact]
		public void RemotingRoundTripToTheRemoteListener()
		{
			// Sets up one app, named orders, whose output goes to a file saver; its inbox is where
			// the print job is expected later.
			WriteApp("orders", Path.Combine(dir, "out.xml"), "<ref object='fileSaver'/>");
			string app = Path.Combine(dir, "appConfigs", "app_orders.xml");
			// Adds a FormWidth of 210.5 to the app's settings so the width can be checked over the
			// wire.
			File.WriteAllText(app, File.ReadAllText(app).Replace("</dictionary>", "<entry key='FormWidth' value='210.5'/></dictionary>"));
			// Seeds the old proxy credentials in common.xml, so reading back the new values proves
			// they were overwritten.
			File.WriteAllText("common.xml", File.ReadAllText("common.xml")
				.Replace("name=\"ProxyUsername\" value=\"\"", "name=\"ProxyUsername\" value=\"olduser\"").Replace("name=\"ProxyPassword\" value=\"\"", "name=\"ProxyPassword\" value=\"oldpass\""));
			XmlApplicationContext service = ServiceContext();
			((ProcessingConfigManager)service.GetObject("configManager")).StartUp();
			RemoteListener listener = (RemoteListener)service.GetObject("remoteListener");
			listener.StartUp();
			XmlDocument config = new XmlDocument();
			config.Load(Directory.GetFiles(dir, "objects-*.xml")[0]);
			// The port is taken from the generated objects file, so the test follows whatever port
			// the service is configured with.
			string port = config.SelectSingleNode("//*[@id='remoteListener']/*[@name='ListeningPort']/@value").Value;
			// Activator.GetObject only builds a proxy; nothing connects until the first call.
			cTransfer transfer = (cTransfer)Activator.GetObject(typeof(cTransfer), "tcp://localhost:" + port + "/PrintProcessorService");

			// Only this computer reaches the service.
			foreach (System.Net.IPAddress address in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
			{
				if (!System.Net.IPAddress.IsLoopback(address))
				{
					// Connecting to any non-loopback address of this host must be refused, because
					// the listener is bound to loopback only.
					Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient(address.ToString(), int.Parse(port)));
				}
			}

			// The form width is read the same under a culture with a decimal comma.
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// Under de-DE, "210.5" read with the current culture would not give 210.5. Setting
			// DefaultThreadCurrentCulture covers threads other than this one as well.
			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			ArrayList apps;
			try
			{
				apps = transfer.GetAppList().appList;
			}
			finally
			{
				// Restored in finally so that a failure here cannot leave later tests running
				// under de-DE.
				System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
			Assert.Single(apps);
			Assert.Equal("orders", ((FormApp)apps[0]).Name);
			Assert.Equal(210.5, ((FormApp)apps[0]).Width);

			// SetRegistrySettings saves a host with a port; the registry Url is checked further
			// down.
			Assert.True(transfer.SetRegistrySettings("registry.example:8443", "printer", "secret", "http://proxy:3128", "puser", "ppass", "corp", "CUSTOM").success);
			Assert.True(transfer.SetDefaultPrinter("OfficeLaser").success);
			Hashtable settings = transfer.GetRegistrySettings().hashTable;
			Assert.Equal("registry.example:8443", settings["hostname"]);
			Assert.Equal("printer", settings["username"]);
			Assert.Equal("secret", settings["password"]);
			Assert.Equal("CUSTOM", settings["proxyMode"]);
			Assert.Equal("puser", settings["proxyUsername"]);
			// A restart keeps the proxy user just saved; the restarted listener is reached over a new connection.
			listener.Shutdown();
			listener.StartUp();
			transfer = (cTransfer)Activator.GetObject(typeof(cTransfer), "tcp://127.0.0.1:" + port + "/PrintProcessorService");
			Assert.Equal("puser", transfer.GetRegistrySettings().hashTable["proxyUsername"]);
			// This uses the settings read before the restart; the default printer saved earlier is
			// returned with the registry settings.
			Assert.Equal("OfficeLaser", settings["defaultPrinter"]);
			// A fresh context read from common.xml shows the saved host and port inside the https
			// registry Url.
			Assert.Equal("https://registry.example:8443/formidable/registry/rpc.php",
				((PatternManagerRegistryImpl)new XmlApplicationContext("common.xml").GetObject("registry")).Url);

			PrintJob job = new PrintJob();
			job.appId = "orders";
			job.numCopies = 2;
			job.duplex = true;
			// toFile with pdf selects the PDF saver, so the printer and the PostScript saver
			// should come out disabled.
			job.toFile = true;
			job.pdf = true;
			job.destination = "/tmp/order.pdf";
			job.paperPrintCodeSize = 6.5f;
			transfer.PrintForm(job);
			// The service writes the job as a printjob_*.xml file in the app's inbox folder;
			// exactly one is expected.
			string[] written = Directory.GetFiles(Path.Combine(dir, "orders-inbox"), "printjob_*.xml");
			Assert.Single(written);
			XmlDocument printJob = new XmlDocument();
			printJob.Load(written[0]);
			XmlNamespaceManager ns = new XmlNamespaceManager(printJob.NameTable);
			ns.AddNamespace("p", "http://www.velrimex.se/printprocessor");
			Assert.Equal("2", printJob.SelectSingleNode("/root/p:settings/p:processors/p:object[@ref='psGenPreProcessor']/p:propertymapping[@name='NumCopies']/@value", ns).Value);
			// Values are compared as literal text: Duplex is written as "True" while the Enabled
			// flags below are written as "false".
			Assert.Equal("True", printJob.SelectSingleNode("//p:object[@ref='psGenerator']/p:propertymapping[@name='Duplex']/@value", ns).Value);
			// The code size must be written with a point as the decimal separator.
			Assert.Equal("6.5", printJob.SelectSingleNode("//p:object[@ref='psGenerator']/p:property[@name='PaperPrintCodeSize']/@value", ns).Value);
			Assert.Equal("false", printJob.SelectSingleNode("//p:object[@ref='formPrinter']/p:property[@name='Enabled']/@value", ns).Value);
			Assert.Equal("false", printJob.SelectSingleNode("//p:object[@ref='psSaver']/p:property[@name='Enabled']/@value", ns).Value);
			Assert.Equal("/tmp/order.pdf", printJob.SelectSingleNode("//p:object[@ref='pdfSaver']/p:propertymapping[@name='DestinationFile']/@value", ns).Value);
		}

		[Fact]
		public void AppListOrdersByColumnBothWays()
		{
			ListViewItem[] items = new ListViewItem[3];
			string[] names = { "beta", "Alpha", "gamma" };
			int[] pages = { 10, 9, 2 };
			for (int i = 0; i < 3; i++)
			{
				FormApp app = new FormApp();
				app.Name = names[i];
				app.Description = names[i] + " form";
				app.Pages = pages[i];
				items[i] = new AppListViewItem(app);
			}
			// A new sorter orders by column 0, the name, ascending.
			AppListItemSorter sorter = new AppListItemSorter();
			Array.Sort(items, sorter);
			Assert.Equal(new[] { "Alpha", "beta", "gamma" }, Array.ConvertAll(items, item => ((AppListViewItem)item).FormApp.Name));
			sorter.Order = SortOrder.Descending;
			Array.Sort(items, sorter);
			Assert.Equal("gamma", ((AppListViewItem)items[0]).FormApp.Name);

			sorter.SortColumn = 2;
			sorter.Order = SortOrder.Ascending;
			Array.Sort(items, sorter);
			// Column 2 holds the page counts. A text sort would give "10", "2", "9", so "2", "9",
			// "10" shows that the sort compares numbers.
			Assert.Equal(new[] { "2", "9", "10" }, Array.ConvertAll(items, item => item.SubItems[2].Text));
			sorter.Order = SortOrder.Descending;
			Array.Sort(items, sorter);
			Assert.Equal("10", items[0].SubItems[2].Text);
		}
	}
}
