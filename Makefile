# make test: builds the client, the host stand-in and the tests, then runs the tests inside the
# host stand-in so that the InternalCalls exist. The last line reads "N passed, N failed".
CONFIG ?= Release
TESTDIR = tests/Gardalia.Tests/bin/$(CONFIG)/net48

.PHONY: all build test clean

all: build

build:
	$(MAKE) -C stubs/host
	dotnet build tests/Gardalia.Tests -c $(CONFIG) -nologo -v q

test: build
	bash tests/run.sh $(TESTDIR)

clean:
	$(MAKE) -C stubs/host clean
	rm -rf src/bin src/obj tests/Gardalia.Tests/bin tests/Gardalia.Tests/obj stubs/server/bin stubs/server/obj
