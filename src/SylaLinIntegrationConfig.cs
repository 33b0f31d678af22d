/*
 * Reads the Sylalin endpoint and the dessert category ids from application settings once, in the
 * static constructor, and exposes them as properties for the plugin.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Resto.Front.Api.Sylalin {
  public static class SylaLinIntegrationConfig {
    private static readonly string sylalinAddress;
    private static readonly int sylalinPort;
    private static readonly List<Guid> dessertCategories = new List<Guid>();

    static SylaLinIntegrationConfig() {
      sylalinAddress = ConfigurationManager.AppSettings["SylalinAddress"];
      // A missing or non-numeric SylalinPort throws here, so the type initializer fails on first
      // use.
      sylalinPort = int.Parse(ConfigurationManager.AppSettings["SylalinPort"]);
      if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DessertCategories"])) {
        dessertCategories.AddRange(ConfigurationManager.AppSettings["DessertCategories"].Split(';').Select(s => new Guid(s)));
      }
    }

    public static string SylalinAddress => sylalinAddress;

    public static int SylalinPort => sylalinPort;

    public static List<Guid> DessertCategories => dessertCategories;
  }
}
