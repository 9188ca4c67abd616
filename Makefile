# Builds the Share Wizard (GxUploader) under Mono: `make`, `make test`, `make run`.

MCS = mcs -sdk:4.8
SOURCES = $(shell find src -name '*.cs')
GDATA_SOURCES = $(wildcard stubs/Google.GData.Client/*.cs)
TEST_SOURCES = $(wildcard tests/*.cs)

all: bin/GxUploader.exe

bin/Google.GData.Client.dll: $(GDATA_SOURCES)
	mkdir -p bin
	$(MCS) -target:library -out:$@ -r:System.Xml.dll $(GDATA_SOURCES)

obj/App.resources: src/App.resx
	mkdir -p obj
	resgen $< $@

bin/GxUploader.exe: $(SOURCES) obj/App.resources bin/Google.GData.Client.dll
	$(MCS) -target:winexe -out:$@ -r:System.Windows.Forms.dll -r:System.Drawing.dll \
		-r:System.Xml.dll -r:bin/Google.GData.Client.dll \
		-resource:obj/App.resources,App.resources $(SOURCES)

bin/GxUploaderTests.dll: $(TEST_SOURCES) bin/GxUploader.exe
	$(MCS) -target:library -out:$@ -pkg:nunit -r:bin/GxUploader.exe \
		-r:bin/Google.GData.Client.dll -r:System.Drawing.dll $(TEST_SOURCES)

test: all bin/GxUploaderTests.dll
	xvfb-run -a nunit-console -nologo -noshadow bin/GxUploaderTests.dll

clean:
	rm -rf bin obj TestResult.xml

.PHONY: all test clean
