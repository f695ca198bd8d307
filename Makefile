NUGET := $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
XUNIT := $(NUGET)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
TESTS := tests/SynoLio.Tests/bin/Debug/net48
NATIVE := $(CURDIR)/build/native
export LD_LIBRARY_PATH := $(NATIVE)

.PHONY: build native test example

build: native
	dotnet build tests/SynoLio.Tests -nologo

native: $(NATIVE)/libvtapip.so $(NATIVE)/libole32.so

$(NATIVE)/libvtapip.so: stubs/vtapip/vtapip.c
$(NATIVE)/libole32.so: stubs/ole32/ole32.c
$(NATIVE)/%.so:
	mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lpthread

test: build
	cd $(TESTS) && mono $(XUNIT) SynoLio.Tests.dll -noshadow

example: native
	dotnet build example -nologo
	mono example/bin/Debug/net48/Example.exe
