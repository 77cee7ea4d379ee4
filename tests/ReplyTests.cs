/*
 * Tests TCMessage parsing and WebService exchanges against a Loopback server.
 */
using System.Text;
using NoLib.Net;
using Xunit;

namespace NoVDI.Tests {
	public class ReplyTests {
		[Theory]
		[InlineData("{\"status\": \"OK\", \"type\": \"1\"}", true, TCMessage.MsgType.auth)]
		[InlineData("{\"status\": \"ok\", \"type\": 1}", false, TCMessage.MsgType.auth)]
		[InlineData("{\"status\": \"OK\", \"type\": \"x\"}", true, TCMessage.MsgType.unknown)]
		[InlineData("{}", false, TCMessage.MsgType.unknown)]
		public void MessageReadsStatusAndType(string json, bool ok, TCMessage.MsgType type) {
			var message = new TCMessage(json);
			Assert.Equal(ok, message.IsOK());
			Assert.Equal(type, message.GetMsgType());
		}

		[Fact]
		public void ReadGetsAndPosts() {
			using(var server = new Loopback("first", "second", "third")) {
				var service = new WebService(server.URL, 3000);
				Assert.Equal("first", service.Read("a"));
				var post = new WebService.RequestPost(Encoding.UTF8.GetBytes("{}"), "application/json");
				Assert.Equal("second", service.Read("/b", post));
				Assert.Equal("third", service.Read("a"));
				// Paths with or without a leading slash go under the base URL. A RequestPost makes
				// a POST with its body, anything else a GET.
				Assert.Equal(new[] { "GET /a ", "POST /b {}", "GET /a " }, server.Requests);
			}
		}

		[Fact]
		public void RequestMakesMoreThanTwoExchanges() {
			using(var server = new Loopback("1", "2", "3", "4")) {
				var service = new WebService(server.URL, 3000);
				var post = new WebService.RequestPost(Encoding.UTF8.GetBytes("{}"), "application/json");
				var replies = "";
				// Four exchanges on one WebService must each finish and call back, with the
				// replies in order by the time the loop ends.
				for(var i = 0; i < 4; i++)
					service.Request("vdi/desktop", post, result => { },
					                result => replies += ((WebService.RequestState) result.AsyncState).GetResponse());
				Assert.Equal("1234", replies);
			}
		}
	}
}
