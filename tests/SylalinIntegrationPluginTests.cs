/*
 * Checks the plug-in end to end: each test plays order changes through the in-memory host, and a
 * TCP listener on the configured address and port collects what the plug-in sends. Change stores
 * the order, which raises the host's change event, then Received accepts every waiting connection
 * and reads it to its end, one string per message. The constructor drains messages left over
 * before it loads a fresh plug-in, and Dispose unloads it. Expected messages are space-separated
 * fields ending in the order id and a trailing space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Resto.Front.Api.Sylalin.Tests {
  /// <summary>
  /// The tests share the static PluginContext and one port, so they stay in one class, which xunit
  /// runs in sequence.
  /// </summary>
  public class SylalinIntegrationPluginTests: IDisposable {
    /// <summary>
    /// Static, so it is started once for the class; if the port is taken, Start throws in the type
    /// initializer and every test fails.
    /// </summary>
    private static readonly TcpListener listener = StartListener();
    private readonly SylalinIntegrationPlugin plugin;

    public SylalinIntegrationPluginTests() {
      // Drops connections still waiting from the previous test, such as messages from a Change
      // whose result was ignored.
      Received();
      this.plugin = new SylalinIntegrationPlugin();
    }

    public void Dispose() {
      this.plugin.Dispose();
    }

    private static TcpListener StartListener() {
      var result = new TcpListener(IPAddress.Parse(SylaLinIntegrationConfig.SylalinAddress), SylaLinIntegrationConfig.SylalinPort);
      result.Start();
      return result;
    }

    /// <summary>
    /// The plug-in sends each message on a connection of its own before the change returns.
    /// </summary>
    private static List<string> Received() {
      var messages = new List<string>();
      // Pending turns false once no connection waits, so a message sent after the change returned
      // would be missed here and counted by a later call.
      while (listener.Pending()) {
        using (var client = listener.AcceptTcpClient())
        using (var reader = new StreamReader(client.GetStream())) {
          // ReadToEnd returns only when the plug-in closes the connection, so each entry is one
          // whole message.
          messages.Add(reader.ReadToEnd());
        }
      }
      return messages;
    }

    private static List<string> Change(Order order) {
      PluginContext.Operations.ChangeOrder(order);
      return Received();
    }

    private static Order NewOrder(int table) {
      var order = new Order { Status = OrderStatus.New };
      order.Tables.Add(new Table { Number = table });
      order.Guests.Add(new Guest());
      order.Guests.Add(new Guest());
      return order;
    }

    private static OrderProductItem Item(ProductCategory category) {
      return new OrderProductItem { Product = new Product { Category = category } };
    }

    [Fact]
    public void NewOrderIsSentOnItsFirstChangeOnly() {
      var order = NewOrder(3);
      // A leading 1, table 3, two guests, then the id; the unchanged second change sends nothing.
      Assert.Equal(new[] { String.Format("1 3 2 {0} ", order.Id) }, Change(order));
      Assert.Empty(Change(order));
    }

    [Fact]
    public void DessertIsSentOnceForAnItemOfADessertCategory() {
      var order = NewOrder(4);
      Change(order);
      order.Items.Add(Item(null));
      order.Items.Add(Item(new ProductCategory()));
      order.Items.Add(Item(new ProductCategory { Id = SylaLinIntegrationConfig.DessertCategories[0] }));
      // The null and the random category are skipped, so the three items give one message.
      Assert.Equal(new[] { String.Format("2 4 {0} ", order.Id) }, Change(order));
      Assert.Empty(Change(order));
    }

    [Fact]
    public void BillIsSentAndADessertOnAnOrderThatIsNotNewNever() {
      var order = NewOrder(4);
      Change(order);
      order.Status = OrderStatus.Bill;
      order.Items.Add(Item(new ProductCategory { Id = SylaLinIntegrationConfig.DessertCategories[0] }));
      // Only the bill message goes out: the dessert item is not reported on an order that is not
      // New, while setting it back to New sends the new-order message again.
      Assert.Equal(new[] { String.Format("95 4 {0} ", order.Id) }, Change(order));
      order.Status = OrderStatus.New;
      Assert.Equal(new[] { String.Format("1 4 2 {0} ", order.Id) }, Change(order));
    }

    [Fact]
    public void ClosingIsSentWhenNoOpenOrderIsLeftOnTheTable() {
      // A delivery order has no table; it stays open.
      Change(new Order { Status = OrderStatus.New });
      var first = NewOrder(6);
      Change(first);
      var second = NewOrder(6);
      second.ResultSum = 120m;
      // Sharing the Table object gives both orders the same table Id.
      second.Tables[0] = first.Tables[0];
      Change(second);
      first.Status = OrderStatus.Closed;
      Assert.Empty(Change(first));
      second.Status = OrderStatus.Deleted;
      // Closing the first order sent nothing while the second stayed open; this message carries
      // table 6, 0, the sum 120 and the id of the order that left last.
      Assert.Equal(new[] { String.Format("99 6 0 120 {0} ", second.Id) }, Change(second));
    }

    [Fact]
    public void TableMoveClosesTheOldTableAndOpensTheNewOne() {
      var order = NewOrder(8);
      Change(order);
      order.ResultSum = 30m;
      order.Tables[0] = new Table { Number = 9 };
      // The old table 8 is closed with the sum 30 before table 9 is opened.
      Assert.Equal(new[] { String.Format("99 8 0 30 {0} ", order.Id), String.Format("1 9 2 {0} ", order.Id) }, Change(order));
    }

    [Fact]
    public void NothingIsSentAfterUnload() {
      var order = NewOrder(10);
      Change(order);
      this.plugin.Dispose();
      order.Status = OrderStatus.Bill;
      Assert.Empty(Change(order));
    }

    [Fact]
    public void FailedChangeIsLoggedAndTheNextIsSent() {
      var order = new Order { Status = OrderStatus.New };
      var log = new StringWriter();
      var console = Console.Out;
      // The stub Log writes to the console, so this captures the logged exception; finally
      // restores it even when the assertion fails.
      Console.SetOut(log);
      try {
        Assert.Empty(Change(order));
      } finally {
        Console.SetOut(console);
      }
      Assert.Contains("ArgumentOutOfRangeException", log.ToString());
      order.Tables.Add(new Table { Number = 11 });
      // With no guests added the count field is 0.
      Assert.Equal(new[] { String.Format("1 11 0 {0} ", order.Id) }, Change(order));
    }
  }
}
