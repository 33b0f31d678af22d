// Stand-in for the point-of-sale front's plug-in API: the host's state is kept in memory, and the
// host's part stores an order's new state with Operations.ChangeOrder, which raises OrderChanged.
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api {
  public interface IFrontPlugin: IDisposable {
  }

  public static class PluginContext {
    public static Log Log { get; } = new Log();

    public static Notifications Notifications { get; } = new Notifications();

    public static Operations Operations { get; } = new Operations();
  }

  public class Log {
    public void Error(string message) {
      Console.WriteLine("ERROR {0}", message);
    }

    public void InfoFormat(string format, params object[] args) {
      Console.WriteLine("INFO {0}", String.Format(format, args));
    }
  }

  public class Notifications {
    internal readonly Subject<EntityChange<IOrder>> orderChanged = new Subject<EntityChange<IOrder>>();

    public IObservable<EntityChange<IOrder>> OrderChanged => this.orderChanged;
  }

  public class Operations {
    private readonly List<IOrder> orders = new List<IOrder>();

    /// <summary>
    /// Every order the host holds; the stand-in filters on neither flag.
    /// </summary>
    public IEnumerable<IOrder> GetOrders(bool first, bool second) {
      return this.orders;
    }

    public void ChangeOrder(IOrder order) {
      this.orders.RemoveAll(o => o.Id == order.Id);
      this.orders.Add(order);
      PluginContext.Notifications.orderChanged.OnNext(new EntityChange<IOrder>(order));
    }
  }
}

namespace Resto.Front.Api.Attributes {
  /// <summary>
  /// The licence module that the host checks before it loads the plug-in; the stand-in reads it nowhere.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class PluginLicenseModuleIdAttribute: Attribute {
    public PluginLicenseModuleIdAttribute(int moduleId) {
    }
  }
}

namespace Resto.Front.Api.Data.Common {
  public class EntityChange<T> {
    public EntityChange(T entity) {
      this.Entity = entity;
    }

    public T Entity { get; }
  }
}
