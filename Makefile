# Builds the four layers, the tests and the stand-ins into build/ with Mono's mcs.
SHELL = /bin/bash
B = build
MCS = mcs -nologo -target:library -out:$@ $< $(patsubst %,-r:%,$(filter %.dll,$^))

all: $(B)/myMvcTests.dll $(B)/myMvcTests.dll.config $(B)/MbUnitRunner.exe $(B)/SqlServer.exe

$(B)/myMvcPatient.dll: src/myMvcPatient/Patient.cs
	@mkdir -p $(B)
	$(MCS)

$(B)/myMvcDataLayer.dll: src/myMvcDataLayer/DataLayer.cs $(B)/myMvcPatient.dll
	$(MCS) -r:System.Data -r:System.Configuration

$(B)/myMvcBusinessLayer.dll: src/myMvcBusinessLayer/BusinessLayer.cs $(B)/myMvcPatient.dll $(B)/myMvcDataLayer.dll
	$(MCS) -r:System.Data

$(B)/myMvcController.dll: src/myMvcController/Controller.cs $(B)/myMvcPatient.dll $(B)/myMvcBusinessLayer.dll
	$(MCS) -r:System.Web

$(B)/MbUnit.dll: stubs/MbUnit/MbUnit.cs
	@mkdir -p $(B)
	$(MCS)

$(B)/MbUnitRunner.exe: stubs/MbUnit/Runner.cs $(B)/MbUnit.dll
	mcs -nologo -out:$@ $< -r:$(B)/MbUnit.dll -r:System.Web -r:System.Configuration

$(B)/myMvcTests.dll: src/myMvcTests/UnitTests.cs $(B)/MbUnit.dll $(B)/myMvcPatient.dll $(B)/myMvcDataLayer.dll $(B)/myMvcBusinessLayer.dll $(B)/myMvcController.dll
	$(MCS) -r:System.Web -r:System.Data

$(B)/myMvcTests.dll.config: src/myMvcTests/App.config
	cp $< $@

$(B)/SqlServer.exe: stubs/SqlServer/SqlServer.cs
	@mkdir -p $(B)
	mcs -nologo -out:$@ $^

$(B)/web: all src/myMvcWeb/Default.aspx src/myMvcWeb/web.config
	mkdir -p $@/bin
	cp src/myMvcWeb/Default.aspx src/myMvcWeb/web.config $@
	cp $(B)/myMvcPatient.dll $(B)/myMvcDataLayer.dll $(B)/myMvcBusinessLayer.dll $(B)/myMvcController.dll $@/bin

run: $(B)/web
	bash src/myMvcWeb/serve.sh

test: all $(B)/web
	mono $(B)/SqlServer.exe 1433 & pid=$$!; \
	until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do kill -0 $$pid || exit 1; sleep 0.2; done; \
	mono $(B)/MbUnitRunner.exe $(B)/myMvcTests.dll; rc=$$?; \
	kill $$pid; [ $$rc = 0 ] && bash src/myMvcWeb/serve.sh smoke

clean:
	rm -rf $(B)

.PHONY: all run test clean
