NUGET := $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
XUNIT := $(NUGET)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
TESTS := tests/SynoLio.Tests/bin/Debug/net48

.PHONY: build test

build:
	dotnet build tests/SynoLio.Tests -nologo

test: build
	cd $(TESTS) && mono $(XUNIT) SynoLio.Tests.dll -noshadow
