using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using MibeFen.Models;
using MibeFen.Services;
using MibeFen.UI;
using Xunit;

namespace MibeFen.Tests
{
    // The windows need a display: the test command runs under xvfb-run.
    public class ToolWindowTests
    {
        static ToolWindowTests() => TestEnvironment.Init();

        private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private static T Open<T>(T form, Func<T, bool> ready) where T : Form
        {
            form.Show();
            var until = DateTime.Now.AddSeconds(20);
            while (!ready(form) && DateTime.Now < until) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return form;
        }

        [Fact]
        public void DataViewerShowsTheHarvestedAccountsOfAServer()
        {
            using var db = new DatabaseManager();
            db.ProcessAccountHarvest(new TcpRequestPayload { Server = "us21", Email = "viewer@example.com", Lordname = "ViewerLord", Prestige = 4242 });
            using var form = Open(new GenericDataViewerForm(db, "us21", "AccountInfo"), f => All(f).OfType<DataGridView>().Any(g => g.Rows.Count > 0));
            var grid = All(form).OfType<DataGridView>().First();
            Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => Equals(r.Cells["Lord Name"].Value, "ViewerLord"));
        }

        [Fact]
        public void MarketChartDrawsCandlesFromASyncedOrderBook()
        {
            using var db = new DatabaseManager();
            var books = Enumerable.Range(0, 8).Select(i => new List<MarketOrder> { new MarketOrder { Price = 1.5 + i, Amount = 1000 } }).ToList();
            db.ProcessMarketSync(new TcpRequestPayload { Server = "us22", Data = JsonDocument.Parse(JsonSerializer.Serialize(books)).RootElement });
            using var form = Open(new MarketChartForm(db, "us22"), f => All(f).OfType<ScottPlot.WinForms.FormsPlot>().Any(p => p.Plot.GetPlottables().Any()));
            var plot = All(form).OfType<ScottPlot.WinForms.FormsPlot>().First().Plot;
            Assert.Contains(plot.GetPlottables(), p => p is ScottPlot.Plottables.CandlestickPlot);
        }

        [Fact]
        public void MapViewerDrawsATileForEachStoredField()
        {
            using var db = new DatabaseManager();
            db.ProcessMapData(new MapPayload { Server = "us23", Fields = new List<MapField> {
                new MapField { FieldId = 805, FieldType = 12, FieldLevel = 5 },
                new MapField { FieldId = 1610, FieldType = 11, Owner = "MapLord", CityName = "Keep", Prestige = 10 } } });
            using var form = Open(new global::Botfather.MapViewerForm(db, "us23"), f => !f.Text.Contains("PULLING") && All(f).OfType<ScottPlot.WinForms.FormsPlot>().Any(p => p.Plot.GetPlottables().Any()));
            var plot = All(form).OfType<ScottPlot.WinForms.FormsPlot>().First().Plot;
            Assert.Equal(2, plot.GetPlottables().OfType<ScottPlot.Plottables.Rectangle>().Count());
        }
    }
}
