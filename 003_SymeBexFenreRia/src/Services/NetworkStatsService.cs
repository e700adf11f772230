/*
 * Measures how reachable a signal server is by pinging its host every few seconds, and publishes
 * status, latency, jitter and packet loss as observable properties. StartAsync runs the loop until
 * Stop cancels the token. Server may change while the loop runs: each change wipes the statistics
 * through Reset and takes effect at the next ping. Latency and jitter use successful round trips
 * from the last 20 seconds, while packet loss counts failed pings since the last reset.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;

namespace SymeBex.FenreRia.Services;

public class NetworkStatsService : ObservableObject
{
	private readonly Ping ping;

	private readonly TimeSpan timeoutSpan = TimeSpan.FromSeconds(8);
	private readonly TimeSpan jitterSpan = TimeSpan.FromSeconds(20);

	private long failedPings;
	private long jitter;
	private long latency;
	private List<(long RoundTripTime, DateTime MeasuredTime)> latencyMeasurements = new();
	private double packetLoss;
	private long pingCount;
	private string server = "signal-server.example";
	private IPStatus status = IPStatus.Unknown;
	private CancellationToken token;
	private CancellationTokenSource? tokenSource;

	public NetworkStatsService()
	{
		ping = new Ping();
	}

	public event EventHandler<IPStatus>? IPStatusChanged;

	public long Jitter
	{
		get => jitter;
		private set => Set(ref jitter, value);
	}

	public long Latency
	{
		get => latency;
		private set => Set(ref latency, value);
	}

	public double PacketLoss
	{
		get => packetLoss;
		private set => Set(ref packetLoss, value);
	}

	public string Server
	{
		get => server;
		set
		{
			if (Set(ref server, value))
			{
				Reset();
			}
		}
	}

	public IPStatus Status
	{
		get => status;
		private set
		{
			if (!Set(ref status, value))
			{
				return;
			}

			IPStatusChanged?.Invoke(this, value);
		}
	}

	public void Reset()
	{
		latencyMeasurements = new();
		Latency = -1;
		Jitter = -1;
		pingCount = 0;
		failedPings = 0;
		PacketLoss = 0;
	}

	public async Task StartAsync()
	{
		if (!NetworkInterface.GetIsNetworkAvailable())
		{
			Status = IPStatus.DestinationHostUnreachable;
			return;
		}

		tokenSource = new();
		token = tokenSource.Token;
		var ip = Server.Split(':').First();
		var lastPingStartTime = DateTime.Now;
		await Task.Run(async () =>
		{
			while (!token.IsCancellationRequested)
			{
				// make sure we ping with a defined interval
				if (DateTime.Now - lastPingStartTime < TimeSpan.FromSeconds(2))
				{
					await Task.Delay(TimeSpan.FromMilliseconds(2000));
				}

				lastPingStartTime = DateTime.Now;
				pingCount++;

				if (Server.Split(':').First() != ip)
				{
					ip = Server.Split(':').First();
				}

				// A failed or thrown ping records rtt -1, so timeouts stay out of the window.
				long rtt = -1;
				try
				{
					var reply = await ping.SendPingAsync(ip, (int)timeoutSpan.TotalMilliseconds);
					if (reply.Status == IPStatus.Success)
					{
						rtt = reply.RoundtripTime;
					}
					Status = reply.Status;
				}
				catch
				{
					Status = IPStatus.TimedOut;
				}

				if (Status != IPStatus.Success)
				{
					// Keeps failures from exceeding pings, for example when Reset zeroes pingCount
					// between its increment and this check.
					if (failedPings < pingCount)
					{
						failedPings++;
					}
				}

				UpdateLatencyAndJitter(rtt);

				if (pingCount > 0)
				{
					// For example, 3 failures in 40 pings give 7.5.
					PacketLoss = Math.Round(failedPings / (double)pingCount * 100, 1);
				}
			}

			Status = IPStatus.Unknown;
		});
	}

	private void UpdateLatencyAndJitter(long rtt)
	{
		if (rtt >= 0)
		{
			latencyMeasurements.Add((rtt, DateTime.Now));
		}

		latencyMeasurements.RemoveAll(m => m.MeasuredTime < DateTime.Now - jitterSpan);
		if (latencyMeasurements.Count() >= 2)
		{
			// Tuples compare by round-trip time first, so Max and Min pick the slowest and fastest
			// samples: 20, 35 and 28 ms give a jitter of 15. Latency is this ping's rtt, so it
			// shows -1 after a failure even while older samples remain.
			Jitter = latencyMeasurements.Max().RoundTripTime - latencyMeasurements.Min().RoundTripTime;
			Latency = rtt;
		}
		else if (latencyMeasurements.Any())
		{
			Jitter = -1;
			Latency = rtt;
		}
		else
		{
			Jitter = -1;
			Latency = -1;
		}
	}

	public void Stop()
	{
		try
		{
			if (tokenSource != null)
			{
				tokenSource.Cancel();
			}
		}
		catch
		{
		}
	}
}
