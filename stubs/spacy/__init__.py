"""Stand-in for spaCy and its en_core_web_sm model, which aren't served here.

It has only what PythonML calls: spacy.load(name) gives a pipeline; calling it on a text gives a
Doc whose .ents are spans with .text and .label_. Recognition is rule-based:
- ORG: capitalised words ending in a company form (Ltd, Limited, Inc, LLC, LLP, GmbH, plc, ...);
- PERSON: a name after an honorific (Mr, Ms, Mrs, Dr, ...), or a run of two to three capitalised
  words that are not common sentence-initial or contract words (all-caps headings never match).
"""
import re

_FORMS = r"(?i:Ltd|Limited|Inc|LLC|LLP|GmbH|plc|Corporation|Corp)\b"
_ORG = re.compile(r"\b[A-Z][\w'&-]*(?:[ \t]+(?:[A-Z][\w'&-]*|&)){0,5}[ \t]+" + _FORMS)
_HONORIFIC = re.compile(r"\b(?:Mr|Mrs|Ms|Miss|Dr|Prof)\.?[ \t]+([A-Z][a-z]+(?:[ \t]+[A-Z][a-z]+){0,2})\b")
_TITLE_RUN = re.compile(r"(?<![\w'’-])[A-Z][a-z]+(?:['’-][A-Za-z]+)*(?:[ \t]+[A-Z][a-z]+(?:['’-][A-Za-z]+)*)*")

# Words that start sentences or name contract things rather than people.
_STOP = set("""
a an the this that these those each either neither both any all and or of in on at by for to from
with if upon where when whereas subject notwithstanding save such no nothing it its we our you your
between dated signed witness for whereby now therefore
agreement contract deed party parties clause clauses schedule annex appendix section date effective
commencement term terms conditions services service goods products fees fee price charges payment
invoice confidential information intellectual property rights law laws court courts governing
jurisdiction supplier customer buyer seller client contractor licensor licensee landlord tenant
employer employee company director secretary signature name title address notice notices force
majeure liability limitation termination warranty warranties england wales scotland united kingdom
states street road lane avenue way place square park house business day days working month months
year years january february march april may june july august september october november december
""".split())


class Span:
    """One named entity: its text, label and character offsets in the Doc's text."""

    def __init__(self, text, label, start_char, end_char):
        self.text, self.label_ = text, label
        self.start_char, self.end_char = start_char, end_char

    def __repr__(self):
        return f"({self.text!r}, {self.label_})"


class Doc:
    def __init__(self, text, ents):
        self.text, self.ents = text, tuple(ents)


class Language:
    """The loaded pipeline: call it on a text to get a Doc."""

    def __init__(self, name):
        self.meta = {"name": name}

    def __call__(self, text):
        return Doc(text, _entities(text))


def load(name, **_):
    return Language(name)


def _entities(text):
    found = []

    def free(start, end):
        return all(end <= s.start_char or start >= s.end_char for s in found)

    for m in _ORG.finditer(text):
        # Leading common words ("BETWEEN", "The") belong to the sentence, not the name.
        start, words = m.start(), m.group(0).split()
        while len(words) > 1 and _word(words[0]) in _STOP:
            start = text.index(words[1], start + len(words[0]))
            words.pop(0)
        found.append(Span(text[start:m.end()], "ORG", start, m.end()))
    for m in _HONORIFIC.finditer(text):
        if free(m.start(1), m.end(1)):
            found.append(Span(m.group(1), "PERSON", m.start(1), m.end(1)))
    for m in _TITLE_RUN.finditer(text):
        # Stop words split a run; each remaining piece of two or three words is a name.
        piece = []
        for w in re.finditer(r"\S+", m.group(0)):
            if _word(w.group(0)) not in _STOP:
                piece.append(w)
                continue
            _person(text, m.start(), piece, found, free)
            piece = []
        _person(text, m.start(), piece, found, free)
    return sorted(found, key=lambda s: s.start_char)


def _person(text, offset, piece, found, free):
    if 2 <= len(piece) <= 3:
        start, end = offset + piece[0].start(), offset + piece[-1].end()
        if free(start, end):
            found.append(Span(text[start:end], "PERSON", start, end))


def _word(token):
    return re.sub(r"['’]s$", "", token.strip(".,;:()")).lower()
