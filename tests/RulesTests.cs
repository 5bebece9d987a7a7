// The rules the jobs rest on: the audio ring, hotkey names and clashes, server URLs and replies.
public class RulesTests
{
    [Fact]
    public void Ring_writes_what_fits_wraps_and_clears_only_what_was_there()
    {
        var ring = new SpscRing(8);
        var dst = new float[8];
        Assert.Equal(8, ring.Write([1, 2, 3, 4, 5, 6, 7, 8, 9, 10], 0, 10));
        Assert.Equal(6, ring.Read(dst, 0, 6));
        Assert.Equal(4, ring.Write([11, 12, 13, 14], 0, 4));      // wraps round the end
        ring.KeepNewest(5);
        Assert.Equal(5, ring.Read(dst, 0, 8));
        Assert.Equal(new float[] { 8, 11, 12, 13, 14 }, dst.Take(5));
        ring.Write([20, 21], 0, 2);
        ring.RequestClear();
        ring.Write([22], 0, 1);                                     // written after the request: kept
        Assert.Equal(3, ring.Available);                           // the reader drops the rest at its next Read
        Assert.Equal(1, ring.Read(dst, 0, 8));
        Assert.Equal(22, dst[0]);
    }

    [Fact]
    public void Hotkeys_name_their_keys_and_compare_by_all_parts()
    {
        var combo = new Hotkey { Modifiers = 0x0002 | 0x0004, Key = (int)Keys.NumPad1 };
        var chord = new Hotkey { HoldKey = (int)Keys.NumPad0, Key = (int)Keys.NumPad1 };
        Assert.Equal("Ctrl+Shift+Numpad1", combo.ToString());
        Assert.Equal("Numpad0 + Numpad1", chord.ToString());
        Assert.Equal("Alt+7", new Hotkey { Modifiers = 0x0001, Key = (int)Keys.D7 }.ToString());
        Assert.False(chord.Same(new Hotkey { Key = (int)Keys.NumPad1 }));
        Assert.True(chord.Same(new Hotkey { HoldKey = (int)Keys.NumPad0, Key = (int)Keys.NumPad1 }));
        Assert.False(chord.Same(null));
    }

    [Theory]
    [InlineData(" 127.0.0.1:8780/ ", "http://127.0.0.1:8780", true)]
    [InlineData("https://cassie.local/base/", "https://cassie.local/base", true)]
    [InlineData("", "", false)]
    [InlineData("ftp://host", "ftp://host", false)]
    [InlineData("http://", "http:", false)]
    public void Server_urls_are_normalised_and_checked(string typed, string normal, bool valid)
    {
        Assert.Equal(normal, CassieHttp.Normalize(typed));
        Assert.Equal(valid, CassieHttp.IsValid(normal));
    }

    [Fact]
    public void Websocket_addresses_keep_the_servers_path()
    {
        Assert.Equal("ws://127.0.0.1:8780/api/live", CassieHttp.WsUri("http://127.0.0.1:8780", "/api/live").ToString());
        Assert.Equal("wss://h/base/api/remote?pin=1234", CassieHttp.WsUri("https://h/base", "/api/remote?pin=1234").ToString());
        Assert.Throws<UriFormatException>(() => CassieHttp.WsUri("not a url", "/api/live"));
    }

    [Fact]
    public void Failures_are_described_by_their_cause()
    {
        Assert.Equal("no answer in time (timed out)", CassieHttp.Describe(new TaskCanceledException()));
        Assert.Equal("Connection refused", CassieHttp.Describe(new HttpRequestException("An error occurred", new IOException("Connection refused"))));
    }

    [Fact]
    public void Server_options_parse_lists_and_characters()
    {
        Assert.Null(ServerOptions.Parse(null!));
        Assert.Null(ServerOptions.Parse("{not json"));
        Assert.Null(ServerOptions.Parse("[1,2]"));
        var o = ServerOptions.Parse("""
            {"checkpoints":[{"id":"c1","label":"CASSIE 1","character":"cassie"},{"id":"b1","character":"celebrimbor"},{"label":"no id"}],
             "voices":["cassie_dry",{"id":"normal_talk"}],"filters":["none"],"prefixes":[],"default_ckpt":"c1"}
            """)!;
        Assert.Equal(new[] { "CASSIE 1", "b1" }, o.Checkpoints.Select(c => c.Label));
        Assert.Equal(new[] { "cassie_dry", "normal_talk" }, o.Voices);
        Assert.True(o.IsCeleb("b1"));
        Assert.False(o.IsCeleb("c1"));
        Assert.Equal("c1", o.DefaultCkpt);
        Assert.Null(o.CelebDefaultCkpt);
    }

    [Fact]
    public void Tab_beeps_count_a_long_beep_as_five()
    {
        // Count the separate bursts of sound, and how long each lasts.
        var bursts = new List<int>();
        var s = Tones.TabBeeps(1000, 7);
        for (int i = 0, run = 0; i < s.Length; i += 2)
        {
            if (s[i] != 0) run++;
            if ((s[i] == 0 || i + 2 >= s.Length) && run > 0) { bursts.Add(run); run = 0; }
        }
        Assert.Equal(3, bursts.Count(b => b > 5));
        Assert.True(bursts.Max() > 3 * bursts.Min(b => b > 5 ? b : int.MaxValue));
    }
}
