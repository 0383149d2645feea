# Builds SEEDUpdate.exe with Mono's compiler; `make test` runs the NUnit tests under Xvfb.
SOURCES := $(shell find src -name '*.cs')
TESTS := $(wildcard tests/*.cs)
SEED := bin/SEED_Universal.app/Contents/MacOS/SEED_Universal
PORT ?= 8731
DISPLAY_RUN := $(if $(DISPLAY),,xvfb-run -a)

all: bin/SEEDUpdate.exe bin/ignore.txt $(SEED)

bin/SEEDUpdate.exe: $(SOURCES)
	mkdir -p bin
	mcs -pkg:gtk-sharp-2.0 -r:Mono.Posix -out:$@ $(SOURCES)

bin/ignore.txt: src/SEEDUpdate/ignore.txt
	cp $< $@

$(SEED): stubs/SEED_Universal
	mkdir -p $(dir $@)
	install -m 755 $< $@

bin/SEEDUpdate.Tests.dll: bin/SEEDUpdate.exe $(TESTS)
	mcs -target:library -pkg:nunit -r:bin/SEEDUpdate.exe -out:$@ $(TESTS)

test: all bin/SEEDUpdate.Tests.dll
	xvfb-run -a nunit-console -nologo -noshadow -result=bin/TestResult.xml bin/SEEDUpdate.Tests.dll

# Starts the update servers' stand-in on 127.0.0.1:$(PORT), serving stubs/www, and runs the updater through it.
run: all
	mkdir -p stubs/www
	python3 stubs/update_server.py $(PORT) stubs/www & server=$$!; sleep 1; \
	cd bin && http_proxy=http://127.0.0.1:$(PORT) $(DISPLAY_RUN) mono SEEDUpdate.exe; status=$$?; \
	kill $$server; exit $$status

clean:
	rm -rf bin

.PHONY: all test run clean
