/*
 * Listens to order changes and forwards table events to a Sylalin endpoint as short
 * space-separated text commands over TCP. Each change is handled under one lock: unseen dessert
 * items, status changes and table moves trigger messages, and then the order's status and first
 * table are stored as the snapshot the next change is compared with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Sylalin {
  [PluginLicenseModuleId(21015301)]
  public class SylalinIntegrationPlugin: IFrontPlugin {
    private bool disposed;

    public void Dispose() {
      if (this.disposed) {
        return;
      }
      // The flag is checked again under the lock, so a handler already running finishes before the
      // subscription is disposed.
      lock (this.mutex) {
        if (this.disposed) {
          return;
        }

        this.ordersChanged.Dispose();
        this.disposed = true;
      }
    }

    private struct OrderInfo {
      public OrderStatus Status {
        get;
        set;
      }
      public Guid TableId {
        get;
        set;
      }
      public int TableNumber {
        get;
        set;
      }
    }

    private readonly object mutex = new object();
    private readonly Dictionary<Guid, OrderInfo> orderInfos = new Dictionary<Guid, OrderInfo>();
    /// <summary>
    /// Entries are never removed, so each order item is reported as a dessert at most once.
    /// </summary>
    private readonly HashSet<Guid> processedDessertItems = new HashSet<Guid>();
    private readonly IDisposable ordersChanged;

    public SylalinIntegrationPlugin() {
      this.ordersChanged = PluginContext.Notifications.OrderChanged.Subscribe(order => {
        try {
          if (this.disposed) {
            return;
          }
          lock (this.mutex) {
            if (this.disposed) {
              return;
            }
            this.ProcessOrderChanged(order.Entity);
          }
        } catch (Exception e) {
          PluginContext.Log.Error(e.ToString());
        }
      });
    }

    private IEnumerable<IOrderProductItem> GetUnProcessedDessertItem(IEnumerable<IOrderProductItem> orderItemProducts) {
      return orderItemProducts.Where(i => !this.processedDessertItems.Contains(i.Id) &&
        i.Product.Category != null && SylaLinIntegrationConfig.DessertCategories.Contains(i.Product.Category.Id));
    }

    private void ProcessOrderChanged(IOrder order) {
      var dessertItems = GetUnProcessedDessertItem(order.Items.OfType<IOrderProductItem>()).ToList();
      if (dessertItems.Count > 0) {
        foreach (var dessertItem in dessertItems) {
          // Items are marked processed even when the order is not New, so they are never reported
          // later.
          this.processedDessertItems.Add(dessertItem.Id);
        }
        if (order.Status == OrderStatus.New) {
          SendMessage(String.Format("2 {0} {1} ", order.Tables[0].Number, order.Id));
        }
      }

      // Both checks compare against the previous snapshot, which is why orderInfos is only
      // overwritten after them.
      if (IsOrderStatusChanged(order)) {
        ProcessStatusChanged(order);
      }
      if (IsOrderTableChanged(order)) {
        ProcessTableNumberChanged(order);
      }
      orderInfos[order.Id] = new OrderInfo {
        Status = order.Status,
        TableNumber = order.Tables[0].Number,
        TableId = order.Tables[0].Id
      };
    }

    private void ProcessTableNumberChanged(IOrder order) {
      // The stored table is the one the order moved from; if every order there is closed, that
      // table is closed before the order is announced on its new table.
      if (this.IsAllOrdersOnTableWasClosed(orderInfos[order.Id].TableId)) {
        SendClosedOrderMessage(order, orderInfos[order.Id].TableNumber);
      }
      SendNewOrderMessage(order);
    }

    private void ProcessStatusChanged(IOrder order) {
      if (order.Status == OrderStatus.New) {
        SendNewOrderMessage(order);
      } else if (order.Status == OrderStatus.Bill) {
        SendMessage(String.Format("95 {0} {1} ", order.Tables[0].Number, order.Id));
      } else if (IsClosedOrder(order) && IsAllOrdersOnTableWasClosed(order.Tables[0].Id)) {
        SendClosedOrderMessage(order, order.Tables[0].Number);
      }
    }

    private static bool IsClosedOrder(IOrder o) {
      return o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted;
    }

    private bool IsAllOrdersOnTableWasClosed(Guid tableId) {
      return PluginContext.Operations.GetOrders(false, false).Where(o => o.Tables.Count > 0 && o.Tables[0].Id == tableId).All(IsClosedOrder);
    }

    private void SendNewOrderMessage(IOrder order) {
      SendMessage(String.Format("1 {0} {1} {2} ", order.Tables[0].Number, order.Guests.Count, order.Id));
    }

    private static void SendClosedOrderMessage(IOrder order, int tableNumber) {
      // For table 5 and sum 120, this sends "99 5 0 120 " followed by the order id; String.Format
      // uses the current culture for the sum.
      SendMessage(String.Format("99 {0} {1} {2} {3} ", tableNumber, 0, order.ResultSum, order.Id));
    }

    private bool IsOrderTableChanged(IOrder order) {
      if (orderInfos.ContainsKey(order.Id)) {
        return order.Tables[0].Id != orderInfos[order.Id].TableId;
      }
      return false;
    }

    private bool IsOrderStatusChanged(IOrder order) {
      if (orderInfos.ContainsKey(order.Id)) {
        return orderInfos[order.Id].Status != order.Status;
      }
      // An order not seen before counts as changed, so its first notification goes through
      // ProcessStatusChanged; a New order then sends the code-1 message.
      return true;
    }

    private static void SendMessage(string message) {
      PluginContext.Log.InfoFormat(
        "sending message {0} to {1}:{2}",
        message,
        SylaLinIntegrationConfig.SylalinAddress,
        SylaLinIntegrationConfig.SylalinPort
      );
      // Each message opens a new TCP connection, sends the ASCII bytes and closes it, all while
      // the handler holds the lock.
      using (Socket sck = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
        sck.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        sck.Connect(IPAddress.Parse(SylaLinIntegrationConfig.SylalinAddress), SylaLinIntegrationConfig.SylalinPort);
        sck.Send(Encoding.ASCII.GetBytes(message));
      }
    }
  }
}
