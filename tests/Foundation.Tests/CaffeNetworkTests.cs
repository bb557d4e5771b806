using System.IO;
using CaffeManaged;
using Xunit;

namespace Foundation.Tests
{
	public class CaffeNetworkTests
	{
		[Fact]
		public void NetworkFromPrototxtForwardsItsInputToTheOutputShape ()
		{
			var folder = Path.Combine (Path.GetTempPath (), "caffe-" + Path.GetRandomFileName ());
			Directory.CreateDirectory (folder);
			var model = Path.Combine (folder, "net.prototxt");
			File.WriteAllText (model, "input: \"data\"\ninput_dim: 3\ninput_dim: 1\ninput_dim: 2\ninput_dim: 2\n" +
				"layer { name: \"fc\" type: \"InnerProduct\" bottom: \"data\" top: \"fc\" inner_product_param { num_output: 2 } }\n");
			File.WriteAllText (Path.Combine (folder, "net.caffemodel"), "");

			using (var net = new CaffeNetwork (model, Path.Combine (folder, "net.caffemodel"))) {
				net.BatchSize = 2;
				net.InputBlobs[0].CopyImageFrom (new byte[] { 0, 2, 4, 6 }, 0, 0, 0.5f, 1f, 0);
				net.InputBlobs[0].CopyImageFrom (new byte[] { 8, 10, 12, 14 }, 1, 0, 0.5f, 1f, 0);
				net.Forward ();

				var output = net.OutputBlobs[0];
				var values = new float[output.Count];
				output.CopyTo (values);
				Assert.Equal (3, net.MaxBatchSize);
				Assert.Equal ("fc", output.Name);
				Assert.Equal (new[] { 2, 2 }, output.Shape);
				Assert.Equal (new[] { 1.5f, 3.5f, 5.5f, 7.5f }, values);
			}
			Directory.Delete (folder, true);
		}
	}
}
