using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using BelneVel.Hmi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneVel.Tas.Tests
{
	/// <summary>
	/// The HMI stand-in started by its own Main on a UI thread, with the plug-in from its assembly.
	/// </summary>
	public class HmiFixture : IDisposable
	{
		public HmiForm Form;

		public HmiFixture()
		{
			Start();
		}

		public void Start()
		{
			Thread ui = new Thread(() => HmiForm.Main(new[] { typeof(TasPlugIn).Assembly.Location }));
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			for (int i = 0; ; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", 5223).Close();
					break;
				}
				catch (SocketException)
				{
					Assert.True(i < 300, "the plug-in does not listen");
					Thread.Sleep(100);
				}
			}
			Form = Application.OpenForms.OfType<HmiForm>().Single();
		}

		public T Ui<T>(Func<T> func)
		{
			return (T)Form.Invoke(func);
		}

		public void Ui(Action action)
		{
			Form.Invoke(action);
		}

		public void Dispose()
		{
			Ui(() => Form.Close());
		}
	}

	/// <summary>
	/// A test client: sends messages ended by byte 4, reads replies up to byte 4 with a time-out.
	/// </summary>
	public class TasTestClient : IDisposable
	{
		private TcpClient m_Client = new TcpClient("127.0.0.1", 5223);

		public TasTestClient()
		{
			m_Client.ReceiveTimeout = 10000;
		}

		public void Write(string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			m_Client.GetStream().Write(bytes, 0, bytes.Length);
		}

		public string Read()
		{
			StringBuilder reply = new StringBuilder();
			for (int b = m_Client.GetStream().ReadByte(); b != 4; b = m_Client.GetStream().ReadByte())
			{
				Assert.True(b >= 0, "connection closed");
				reply.Append((char)b);
			}
			return reply.ToString();
		}

		public string Send(string message)
		{
			Write(message + "\x04");
			return Read();
		}

		public void Dispose()
		{
			m_Client.Close();
		}
	}
}
