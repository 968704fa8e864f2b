using System.Text.Json;
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class LenientJsonTests
{
    // The options FentelinApi.BuildJson makes for every panel and backend response.
    static readonly JsonSerializerOptions Api = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new FlexibleIntConverter(), new FlexibleStringConverter() },
    };
    static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json.Replace('\'', '"'), Api)!;

    [Theory]
    [InlineData("7", 7)]
    [InlineData("'7'", 7)]
    [InlineData("7.9", 7)]
    [InlineData("'7.9'", 7)]
    [InlineData("1e12", int.MaxValue)]
    [InlineData("true", 1)]
    [InlineData("''", 0)]
    [InlineData("'n/a'", 0)]
    [InlineData("null", 0)]
    [InlineData("[1,[2]]", 0)]
    [InlineData("{'a':{'b':1}}", 0)]
    public void FlexibleInt_reads_any_shape_and_the_next_field_still_reads(string value, int expected)
    {
        var v = Read<VodItem>($"{{'stream_id':{value},'name':'n'}}");
        Assert.Equal((expected, "n"), (v.StreamId, v.Name));
    }

    [Theory]
    [InlineData("'x'", "x")]
    [InlineData("8", "8")]
    [InlineData("12345678901", "12345678901")]
    [InlineData("null", null)]
    [InlineData("['a',['b']]", null)]
    [InlineData("{'a':[1]}", null)]
    public void FlexibleString_reads_numbers_as_text_and_skips_arrays_and_objects(string value, string? expected)
    {
        var v = Read<VodItem>($"{{'category_id':{value},'stream_id':3}}");
        Assert.Equal((expected, 3), (v.CategoryId, v.StreamId));
    }

    [Fact]
    public void Vod_and_series_info_read_backdrop_arrays_and_odd_fields()
    {
        var vod = Read<VodInfoResponse>("{'info':{'backdrop_path':['','http://i/b1.jpg','http://i/b2.jpg']," +
            "'rating':7,'genre':['Drama'],'releasedate':'2019-04-24'},'movie_data':{'stream_id':'5'}}").Info!;
        Assert.Equal(("http://i/b1.jpg", "7", null, "2019"), (vod.Backdrop, vod.Rating, vod.Genre, vod.Year));
        var series = Read<SeriesInfoResponse>("{'info':{'backdrop_path':'http://i/s.jpg','releaseDate':null}," +
            "'episodes':{'1':[{'id':101,'episode_num':1,'title':'Pilot','info':[]}]}}");
        Assert.Equal(("http://i/s.jpg", ""), (series.Info!.Backdrop, series.Info.Year));
        Assert.Equal("101", series.Episodes!["1"][0].Id);
        Assert.Null(Read<SeriesMeta>("{'backdrop_path':{'x':1}}").Backdrop);
    }

    [Fact]
    public void Account_models_read_numbers_strings_and_bools()
    {
        var dead = Read<XtreamAuth>("{'user_info':{'auth':0,'status':'Active','exp_date':null,'is_trial':1," +
            "'max_connections':2,'active_cons':[]}}").UserInfo!;
        Assert.Equal(("0", null, "1", "2", null), (dead.Auth, dead.ExpUnix, dead.IsTrial, dead.MaxConnections, dead.ActiveCons));
        Assert.True(dead.IsProviderDead);
        var live = Read<XtreamUserInfo>("{'auth':1,'status':'Active','exp_date':4102444800}");
        Assert.Equal(4102444800, live.ExpUnix);
        Assert.False(live.IsProviderDead);
        Assert.True(Read<XtreamUserInfo>("{'auth':'1','exp_date':'1000'}").IsProviderDead);
        Assert.True(Read<XtreamUserInfo>("{'status':'BANNED'}").IsProviderDead);

        var n = Read<AppNotificationsResponse>("{'unread':'2','notifications':[{'is_read':'1'},{'is_read':true},{'is_read':null},{'is_read':'0'}]}");
        Assert.Equal((2, "0011"), (n.Unread, string.Concat(n.Notifications.Select(x => x.Unread ? 1 : 0))));
    }

    [Theory]
    [InlineData("1700000000", 1700000000L)]
    [InlineData("1700000000.9", 1700000000L)]
    [InlineData("'1700000000'", 1700000000L)]
    [InlineData("'2020-01-01'", 1577836800L)]
    [InlineData("'2020-01-01T01:00:00+01:00'", 1577836800L)]
    [InlineData("''", null)]
    [InlineData("'soon'", null)]
    [InlineData("null", null)]
    [InlineData("true", null)]
    public void ExpiryDate_reads_unix_seconds_from_numbers_and_dates(string value, long? expected)
    {
        var r = Read<DeviceCheckResponse>($"{{'expiry_date':{value},'status':'ok'}}");
        Assert.Equal((expected, "ok"), (r.ExpiryDate, r.Status));
    }
}
