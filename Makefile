# Builds everything (the native stand-ins in stubs/native, then the solution) and runs the tests under Mono.
NATIVE   := bin/native
STUBS    := $(patsubst stubs/native/%.c,$(NATIVE)/lib%.so,$(wildcard stubs/native/*.c))
XUNIT    := $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export LD_LIBRARY_PATH := $(CURDIR)/$(NATIVE):$(LD_LIBRARY_PATH)

.PHONY: build test
build: $(STUBS)
	dotnet build TimeTraveler.sln -nologo -v q

$(NATIVE)/lib%.so: stubs/native/%.c
	@mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lpthread

test: build
	cd bin/Tests && xvfb-run -a mono $(XUNIT) Tests.dll -parallel none
