# Each job of EKU_WcfService over HTTP, the service running under Mono against the SQL Server stand-in (stubs/SqlServer) seeded by tests/seed.sql.
import json, os, socket, sqlite3, subprocess, tempfile, time, unittest, urllib.request

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BASE = "http://127.0.0.1:8733"
RECEIVE = "cisloUzivatele=1001&hesloUzivatele=heslo"
SEND = "technik=1001&heslo=heslo"
processes = []
database = None


def wait_for(port):
    for _ in range(600):
        try:
            socket.create_connection(("127.0.0.1", port), 1).close()
            return
        except OSError:
            time.sleep(0.1)
    raise RuntimeError("nothing listens on %d" % port)


def setUpModule():
    global database
    database = os.path.join(tempfile.mkdtemp(), "eku.db")
    env = dict(os.environ, EKU_STANDIN_DB=database)
    processes.append(subprocess.Popen(["dotnet", "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll", "14330", "db/schema.sql", "tests/seed.sql"], cwd=ROOT, env=env))
    wait_for(14330)
    processes.append(subprocess.Popen(["mono", "EKU_WcfService.exe"], cwd=os.path.join(ROOT, "src/bin/Debug/net48")))
    wait_for(8733)


def tearDownModule():
    for process in processes:
        process.kill()
        process.wait()


def get(path):
    with urllib.request.urlopen(BASE + path) as response:
        return json.loads(response.read())


def post(path, body):
    request = urllib.request.Request(BASE + path, json.dumps(body).encode(), {"Content-Type": "application/json"})
    with urllib.request.urlopen(request) as response:
        return json.loads(response.read())


def query(sql, *values):
    with sqlite3.connect(database) as connection:
        return connection.execute(sql, values).fetchall()


class ReceiveJobs(unittest.TestCase):
    def test_version(self):
        self.assertEqual(get("/GetVersion"), "v1.0")

    def test_rozbory_of_the_technik_not_closed(self):
        self.assertEqual([r["ID"] for r in get("/ReceiveRozbory?" + RECEIVE)], [5, 7])

    def test_rozbor_lines_of_open_rozbory(self):
        self.assertEqual([(r["RozborID"], r["Cislo"]) for r in get("/ReceiveRozborLines?" + RECEIVE)], [(5, "100001")])

    def test_hzop_of_open_rozbory_and_of_one(self):
        self.assertEqual(sorted(r["RozborID"] for r in get("/ReceiveHZOP?" + RECEIVE)), [5, 7])
        self.assertEqual([r["Zvire"] for r in get("/ReceiveHZOP_ID?%s&rozborId=7" % RECEIVE)], ["300001"])

    def test_active_svozna_mista_of_the_stredisko(self):
        self.assertEqual([r["Id"] for r in get("/ReceiveSvoznaMista?" + RECEIVE)], [1, 2])

    def test_nadoje_numbered_by_milking(self):
        two = get("/ReceiveNadoje?%s&rozborID=5" % RECEIVE)
        self.assertEqual([(r["Datum"], r["NadojDoba"], r["RozborDoba"]) for r in two],
                         [("2026.12.01 06:00:00", 2, 24), ("2026.12.01 18:00:00", 1, 24)])
        three = get("/ReceiveNadoje?%s&rozborID=7" % RECEIVE)
        self.assertEqual([r["NadojDoba"] for r in three], [3, 2, 1])

    def test_identifikace_of_the_staj(self):
        self.assertEqual([r["ID"] for r in get("/ReceiveIdentifikace?%s&rozborID=5" % RECEIVE)], [1, 2])


class SendJobs(unittest.TestCase):
    def test_box_moves(self):
        self.assertTrue(post("/SendFasovani?" + SEND, {"technik": "1001", "misto": "M1", "bedny": ["B1", "B2"]}))
        self.assertTrue(post("/SendUlozeni?" + SEND, {"technik": "1001", "rp": "R7", "misto": "M2", "bedny": ["B3"]}))
        self.assertTrue(post("/SendObjednani?" + SEND, {"technik": "1001", "misto": "M3", "datum": "2026.12.24"}))
        self.assertEqual(query("SELECT akce, misto, rp, bedny FROM BednyMobil ORDER BY akce"),
                         [(1, "M1", None, "B1,B2"), (2, "M2", "R7", "B3"), (3, "M3", None, "2026.12.24")])

    def test_kufr_replaces_the_old_one(self):
        row = {"Id": 4, "KufrCislo": 1, "RadekCislo": 2, "SloupecCislo": 3, "EAN": "859", "Obojek": "", "CisloZvirete": "100001"}
        self.assertEqual(post("/SendKufr?%s&rozborID=5" % SEND, [row]), [4])
        self.assertEqual(post("/SendKufr?%s&rozborID=5" % SEND, [row]), [4])
        self.assertEqual(query("SELECT RozborId, EAN, Obojek, CisloZvirete FROM KK_Kufr"), [(5, "859", None, "100001")])

    def test_rp_updates_known_lines_and_inserts_new(self):
        lines = [{"idPDA": 11, "RozborID": 7, "Cislo": "300001", "Mleko": 21.5}, {"idPDA": 12, "RozborID": 7, "Cislo": "300009", "Mleko": 18}]
        self.assertEqual(post("/SendRP?%s&rozborID=7" % SEND, lines), [11, 12])
        lines[0]["Mleko"] = 22
        self.assertEqual(post("/SendRP?%s&rozborID=7" % SEND, lines), [11, 12])
        self.assertEqual(post("/SendRP?%s&rozborID=5" % SEND, [{"idPDA": 21, "RozborID": 5, "Cislo": "100001"}]), [21])
        self.assertEqual(query("SELECT Cislo, Mleko FROM KK_RozborLine WHERE RozborID = 7 ORDER BY Cislo"), [("300001", 22), ("300009", 18)])
        self.assertEqual(post("/SendRP?%s&rozborID=7" % SEND, []), [-1])

    def test_hzop_merge_inserts_updates_and_deletes(self):
        known, new = "6f1c1a52-0c1e-4c5e-9f0e-3d2b1a000003", "6f1c1a52-0c1e-4c5e-9f0e-3d2b1a0000aa"
        rows = [{"ID": known, "RozborID": 6, "Zvire": "100002", "Zmena": "X", "Smazat": 0}, {"ID": new, "RozborID": 6, "Zvire": "100003", "Smazat": 0}]
        self.assertEqual(sorted(post("/SendHzop?%s&rozborID=6" % SEND, rows)), [known, new])
        self.assertEqual(query("SELECT Zmena FROM KK_HZOP WHERE ID = ?", known), [("X",)])
        self.assertEqual(post("/SendHzop?%s&rozborID=6" % SEND, [{"ID": known, "RozborID": 6, "Smazat": 1}]), [known])
        other = "6f1c1a52-0c1e-4c5e-9f0e-3d2b1a000002"
        self.assertEqual(post("/SendHzop?%s&rozborID=7" % SEND, [{"ID": other, "RozborID": 7, "Zvire": "300001", "Smazat": 0}]), [other])
        self.assertEqual(query("SELECT ID FROM KK_HZOP WHERE RozborID = 6"), [(new,)])


class Refused(unittest.TestCase):
    def test_wrong_password_gets_nothing_and_writes_nothing(self):
        self.assertEqual(get("/ReceiveRozbory?cisloUzivatele=1001&hesloUzivatele=jine"), [])
        self.assertEqual(get("/ReceiveNadoje?cisloUzivatele=1002&hesloUzivatele=heslo&rozborID=5"), [])
        bad = "technik=1001&heslo=jine"
        self.assertFalse(post("/SendFasovani?" + bad, {"technik": "1001", "misto": "X", "bedny": ["B9"]}))
        self.assertIsNone(post("/SendKufr?%s&rozborID=7" % bad, [{"KufrCislo": 9}]))
        self.assertEqual(post("/SendRP?%s&rozborID=7" % bad, [{"idPDA": 1, "RozborID": 7, "Cislo": "9"}]), [-1])
        self.assertEqual(post("/SendHzop?%s&rozborID=7" % bad, []), ["Neautorizovaný požadavek od:1001"])
        self.assertEqual(query("SELECT COUNT(*) FROM BednyMobil WHERE misto = 'X'"), [(0,)])

    def test_rozbor_of_another_technik_is_refused(self):
        self.assertIsNone(post("/SendKufr?%s&rozborID=8" % SEND, [{"Id": 1, "KufrCislo": 9}]))
        self.assertEqual(post("/SendRP?%s&rozborID=8" % SEND, [{"idPDA": 1, "RozborID": 8, "Cislo": "800001"}]), [-1])
        self.assertEqual(post("/SendHzop?%s&rozborID=8" % SEND, []), ["Neautorizovaný požadavek od:1001"])
        self.assertEqual(query("SELECT COUNT(*) FROM KK_Kufr WHERE RozborId = 8"), [(0,)])


if __name__ == "__main__":
    unittest.main()
