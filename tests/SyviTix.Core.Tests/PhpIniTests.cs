using SyviTix.Core.Services;

namespace SyviTix.Core.Tests;

public class PhpIniTests
{
    [Fact]
    public void Get_reads_the_last_active_line_without_comments()
    {
        var ini = new PhpIni("[PHP]\nmemory_limit = 128M\n;memory_limit = 1G\nmemory_limit = 256M ; more\nerror_log = \"C:\\a;b.log\" ; where\n");
        Assert.Equal("256M", ini.Get("memory_limit"));
        Assert.Equal("C:\\a;b.log", ini.Get("error_log"));
        Assert.Null(ini.Get("post_max_size"));
    }

    [Fact]
    public void Set_changes_the_last_active_line_or_reuses_a_commented_template()
    {
        var ini = new PhpIni("[PHP]\nmemory_limit = 128M\nmemory_limit = 256M ; note\n;date.timezone =\n");
        ini.Set("memory_limit", "512M");
        ini.Set("date.timezone", "Europe/Paris");
        ini.Set("max_input_vars", "3000");
        Assert.Equal("[PHP]\nmemory_limit = 128M\nmemory_limit = 512M\ndate.timezone = Europe/Paris\nmax_input_vars = 3000\n", ini.ToString());

        var same = new PhpIni("memory_limit=512M ; keep me\n");
        same.Set("memory_limit", "512M");
        Assert.Equal("memory_limit=512M ; keep me\n", same.ToString());
    }

    [Fact]
    public void SetExtension_uncomments_appends_and_switches_off_every_line()
    {
        var ini = new PhpIni(";extension=php_gd.dll\nextension=curl\n;extension=zip\nextension=\"mysqli\"\nextension=mysqli\n");
        ini.SetExtension("gd", true);
        ini.SetExtension("xdebug", true, zend: true);
        ini.SetExtension("mysqli", false);
        Assert.Equal("extension=gd\nextension=curl\n;extension=zip\n;extension=\"mysqli\"\n;extension=mysqli\nzend_extension=xdebug\n", ini.ToString());
        Assert.True(ini.IsExtensionEnabled("gd"));
        Assert.False(ini.IsExtensionEnabled("mysqli"));
    }
}
