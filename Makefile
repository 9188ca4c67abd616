# Builds the Share Wizard (GxUploader) under Mono: `make`, `make test`, `make run`.

MCS = mcs -sdk:4.8
SOURCES = $(shell find src -name '*.cs')
GDATA_SOURCES = $(wildcard stubs/Google.GData.Client/*.cs)
TEST_SOURCES = $(wildcard tests/*.cs)

all: bin/GxUploader.exe bin/GxUploader.exe.config bin/Strings.ini bin/PicasaWebStub.exe

bin/Google.GData.Client.dll: $(GDATA_SOURCES)
	mkdir -p bin
	$(MCS) -target:library -out:$@ -r:System.Xml.dll $(GDATA_SOURCES)

obj/App.resources: src/App.resx
	mkdir -p obj
	resgen $< $@

bin/GxUploader.exe: $(SOURCES) obj/App.resources bin/Google.GData.Client.dll
	$(MCS) -target:winexe -out:$@ -r:System.Windows.Forms.dll -r:System.Drawing.dll \
		-r:System.Xml.dll -r:System.Configuration.dll -r:System.Security.dll -r:bin/Google.GData.Client.dll \
		-resource:obj/App.resources,App.resources $(SOURCES)

bin/GxUploader.exe.config: src/GxUploader.exe.config
	cp $< $@

bin/Strings.ini: src/Strings.ini
	cp $< $@

bin/PicasaWebStub.exe: stubs/PicasaWeb/PicasaWebStub.cs
	mkdir -p bin
	$(MCS) -out:$@ -r:System.Drawing.dll -r:System.Xml.dll $<

bin/GxUploaderTests.dll: $(TEST_SOURCES) bin/GxUploader.exe
	$(MCS) -target:library -out:$@ -pkg:nunit -r:bin/GxUploader.exe \
		-r:bin/Google.GData.Client.dll -r:System.Drawing.dll -r:System.Windows.Forms.dll \
		-r:System.Configuration.dll $(TEST_SOURCES)

bin/GxUploaderTests.dll.config: tests/GxUploaderTests.dll.config
	cp $< $@

test: all bin/GxUploaderTests.dll bin/GxUploaderTests.dll.config
	xvfb-run -a nunit-console -nologo -noshadow bin/GxUploaderTests.dll

# the stand-in server with the account demo:secret, then the wizard:
# make run LIST=list.ini OUT=out.ini [ARGS="-v -l JPN"]
run: all
	mono bin/PicasaWebStub.exe --data stub-data demo:secret & stub=$$!; sleep 1; \
	mono bin/GxUploader.exe $(ARGS) $(LIST) $(OUT); rc=$$?; kill $$stub; exit $$rc

clean:
	rm -rf bin obj stub-data TestResult.xml

.PHONY: all test run clean
