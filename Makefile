# make test: builds everything and runs the tests. make run [MODEL=file]: runs the example on a model.
MODEL ?= example/sample.txt
EXE = example/bin/Debug/net48/example.exe
UPLOADER = stubs/upload3yd/upload3yd.dll

build: $(EXE)

# Rebuilt only when a source changes, so a file taken away from the output stays away.
$(EXE): $(UPLOADER) $(wildcard src/*.* src/*/*.cs stubs/*/*.cs* example/*.cs*)
	dotnet build example

$(UPLOADER): stubs/upload3yd/upload3yd.c
	gcc -shared -fPIC -O2 -o $@ $<

test: build
	xvfb-run -a dotnet test tests

run: build
	$(if $(DISPLAY),,xvfb-run -a) mono $(EXE) $(MODEL)

.PHONY: build test run
