using System; using System.IO; using Microsoft.EntityFrameworkCore; using Sharp.Infrastructure.Persistence; using Xunit; using Autofac; using Autofac.Features.OwnedInstances;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
public class Probe { [Fact] public void P() { var path = Path.Combine(Path.GetTempPath(), "probe" + Guid.NewGuid() + ".db");
 try { var b = new ContainerBuilder(); b.Register<PlatesContext>(c => { var options = new DbContextOptionsBuilder<PlatesContext>().UseSqlite($"Data Source={path}", null).Options;
 var x = new PlatesContext(options); x.Database.EnsureCreated(); return x; }); var ct = b.Build(); var f = ct.Resolve<Func<Owned<PlatesContext>>>();
 using (var c = f()) { Console.WriteLine("PROBE root " + Path.GetPathRoot(c.Value.Database.GetDbConnection().DataSource)); c.Value.ThrowIfDiskIsFull(); c.Value.Plates.Add(new Plate{Id=Guid.NewGuid(), PlateRead="A", TimeStamp = DateTime.Now}); c.Value.SaveChanges(); } using (var c = f()) { var ids = (System.Collections.Generic.IEnumerable<Guid>)new[]{Guid.NewGuid()}; System.Linq.Queryable.Where(c.Value.Plates, t => System.Linq.Enumerable.Contains(ids, t.Id)).ForEachAsync(p => p.ForwardFirst = true).Wait(); } }
 catch (Exception e) { Console.WriteLine("PROBE: " + e); throw; } } }
