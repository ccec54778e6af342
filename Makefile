# Builds everything (the native stand-ins in stubs/native, then the solution) and runs the tests under Mono.
NATIVE   := bin/native
STUBS    := $(patsubst stubs/native/%.c,$(NATIVE)/lib%.so,$(wildcard stubs/native/*.c))
XUNIT    := $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export LD_LIBRARY_PATH := $(CURDIR)/$(NATIVE):$(LD_LIBRARY_PATH)

SERVICE  := $(CURDIR)/bin/TimeInformationService/TimeInformationService.exe
# The service's working directory, and the volumes the VSS stand-in serves (letter=directory;...).
# The service's file versioning watches "<letter>:\", which on Linux is that directory in $(RUN).
RUN      ?= $(CURDIR)/run
VOLUMES  ?= C=$(RUN)/C:\;D=$(RUN)/D:\$(nothing)
INSTALL  := C:\Program Files\Bears on the Loose\TimeTraveler

.PHONY: build test service stop-service explorer
build: $(STUBS)
	dotnet build TimeTraveler.sln -nologo -v q

$(NATIVE)/lib%.so: stubs/native/%.c stubs/native/volumes.h stubs/native/utf16.h
	@mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -Wall -Wno-unused-function -Wno-format-truncation -o $@ $< -lpthread

# The tests keep their per-user files (Association.xml, Mono's registry, its file dialog's settings)
# in a home of their own, made anew for each run, so that a run leaves the user's settings as they were.
TESTHOME := $(CURDIR)/bin/Tests/home
test: build
	rm -rf "$(TESTHOME)" && mkdir -p "$(TESTHOME)"
	cd bin/Tests && HOME="$(TESTHOME)" XDG_DATA_HOME="$(TESTHOME)/.local/share" MONO_REGISTRY_PATH="$(TESTHOME)/registry" \
	  xvfb-run -a mono $(XUNIT) Tests.dll -parallel none -noshadow -verbose

# Starts TimeInformationService under mono-service in $(RUN). Without the registry key that the
# installer writes, the service's install path is the Windows default, which on Linux is a file
# name prefix in the working directory: its RuleSetGeneral.xml, Schedule.xml and log sit there.
service: build
	mkdir -p "$(RUN)" $(foreach v,$(subst ;, ,$(VOLUMES)),'$(word 2,$(subst =, ,$(v)))')
	test -f "$(RUN)/$(INSTALL)\RuleSetGeneral.xml" || cp bin/TimeInformationService/RuleSetGeneral.xml "$(RUN)/$(INSTALL)\RuleSetGeneral.xml"
	cd "$(RUN)" && TIMETRAVELER_VOLUMES='$(VOLUMES)' mono-service -l:"$(RUN)/service.lock" -d:"$(RUN)" "$(SERVICE)"

stop-service:
	kill $$(cat "$(RUN)/service.lock")

# Starts the Explorer stand-in (stubs/ExplorerHost) with the band on FOLDER; the service must be running.
FOLDER   ?= $(RUN)
explorer: build
	cd bin/ExplorerHost && mono ExplorerHost.exe '$(value FOLDER)'
