# Builds the native stand-ins into stubs/bin with gcc, the service into src/bin and its tests into
# testbin with dotnet (net48, run under Mono).
STUBS = $(CURDIR)/stubs/bin
NUGET = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)
XUNIT = $(NUGET)/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

all: $(STUBS)/libGeoInfoVIntegraCore.so $(STUBS)/libwinspool.drv.so
	dotnet build -nologo -v q src/GeoInfoVIntegra.csproj

$(STUBS)/libGeoInfoVIntegraCore.so: stubs/GeoInfoVIntegraCore.c stubs/GeoInfoVIntegraCore.h
	mkdir -p $(STUBS)
	gcc -shared -fPIC -Wall -O2 -o $@ stubs/GeoInfoVIntegraCore.c -lsqlite3 -lzip

$(STUBS)/libwinspool.drv.so: stubs/winspool.c
	mkdir -p $(STUBS)
	gcc -shared -fPIC -Wall -O2 -o $@ stubs/winspool.c

test: all
	dotnet build -nologo -v q tests/GeoInfoVIntegra.Tests.csproj
	LD_LIBRARY_PATH=$(STUBS) mono $(XUNIT) testbin/GeoInfoVIntegra.Tests.dll

.PHONY: all test
